/*
 * Lays out a poll result view from a PollResultsViewModel. For every graph type except "human",
 * the model's OxyPlot chart goes in the top row, a thin separator goes in the middle row only for
 * "bar", and a legend grid below pairs palette colors with group labels and percentages, folding
 * groups beyond MaxResultsToShow into one "other" row. The "human" type instead shows a
 * HumanGraphView built from the first two groups. A white line is stacked above the whole grid.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Maui.Skia;
using OxyPlot.Series;
using rallavio.Util;
using rallavio.ViewModels;

namespace rallavio.Views.Components;

public class PollGraphView : ContentView
{
    public PollResultsViewModel ViewModel { get; set; }

    public PollGraphView(PollResultsViewModel vm)
    {
        ViewModel = vm;

        var graphTopSeperator = new BoxView { HeightRequest = 1.2, Color = Colors.White, HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(0) };
        PlotView plot = new PlotView
        {
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = 230,
            WidthRequest = 300,
            Margin = new Thickness(0, AppUtil.LEFT_MARGIN_1, 0, 0),
            Model = ViewModel.Model
        };
        var graphBottomSeperator = new BoxView { Color = Colors.White, HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 1.2, Margin = new Thickness(0) };

        var analyticsGrid = new Grid
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(10, 20, 10, 10),
            ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1.2, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
            RowSpacing = 0
        };

        if (ViewModel.GraphType != "human")
        {
            analyticsGrid.Add(plot, 0, 0);

            if (string.Equals(ViewModel.GraphType, "bar"))
            {
                analyticsGrid.Add(graphBottomSeperator, 0, 1);
            }

            var row = 0;
            int colorIndex = 0;

            var resultsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                        {
                            new ColumnDefinition { Width = GridLength.Auto    },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } // Expands to fill remaining space
                        },
            };

            // Omission happens only when groups strictly outnumber MaxResultsToShow; with exactly
            // that many, every group gets its own row.
            var omitted = ViewModel.Results.groups.Count > ViewModel.MaxResultsToShow;
            var omittedSum = 0.0;
            if (omitted)
            {
                // Sums the percentages of every group past the limit, e.g. with a limit of 5 and
                // seven groups, groups 5 and 6 feed the "other" row.
                omittedSum = ViewModel.Results.groups.Skip(ViewModel.MaxResultsToShow).Sum(p => p.percentage_of_total);
            }

            foreach (EnrichmentResultGroup group in ViewModel.Results.groups)
            {
                resultsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // colorIndex advances in step with row, so legend entry n uses palette color n and
                // the "other" row uses the color at index MaxResultsToShow.
                var box = new BoxView { HeightRequest = 20, WidthRequest = 20, Color = PollResultsColorUtil.PollColors[colorIndex], VerticalOptions = LayoutOptions.Center, Margin = new Thickness(15, 15, 0, 0) };
                resultsGrid.Add(box, 0, row);
                Grid.SetColumnSpan(box, 1);

                // Reached only when omitted is true, because row equals the index of the group
                // being drawn; this row replaces that group and all later ones, then the loop
                // ends.
                if (row == ViewModel.MaxResultsToShow)
                {
                    var label = ViewModel.ZalrarelEvent.GetLocalizedString("label.poll.other");
                    resultsGrid.Add(new Label { Text = label + ", " + $"{omittedSum:0.#}" + "%", TextColor = Colors.Black, Opacity = 0.5, Margin = new Thickness(5, 15, 0, 0) }, 1, row);
                    break;
                }

                // The 0.# format keeps at most one decimal, so 33.333 shows as "33.3" and 50 as
                // "50".
                resultsGrid.Add(new Label { Text = group.group_label + ", " + $"{group.percentage_of_total:0.#}" + "%", TextColor = Colors.Black, Opacity = 0.5, Margin = new Thickness(5, 15, 0, 0) }, 1, row);

                row = row + 1;
                colorIndex = colorIndex + 1;
            }

            analyticsGrid.Add(resultsGrid, 0, 2);
        }
        else
        {
            // Expects at least two groups and uses only the first two.
            var human = new HumanGraphView(ViewModel.Results.groups[0].group_label, ViewModel.Results.groups[0].percentage_of_total, ViewModel.Results.groups[1].group_label, ViewModel.Results.groups[1].percentage_of_total);
            analyticsGrid.Add(human, 0, 2, 0, 1);
        }

        var content = new StackLayout();
        content.Children.Add(graphTopSeperator);
        content.Children.Add(analyticsGrid);
        content.VerticalOptions = LayoutOptions.FillAndExpand;
        content.HorizontalOptions = LayoutOptions.FillAndExpand;
        this.Content = content;
    }
}
