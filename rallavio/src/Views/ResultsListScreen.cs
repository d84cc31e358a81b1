/*
 * Displays a list of Enrichment items, one row each showing a question index, the question text
 * and an arrow image. The constructor copies the given items into an observable collection and
 * sets it as the list's source. Each row comes from a data template whose labels bind to the
 * item's question.index and question.text paths.
 */
using System.Collections.ObjectModel;
using rallavio.Util;

namespace rallavio.Views;

public class ResultsListScreen : ContentView
{
    /// <summary>
    /// Copy of the constructor's items; adding or removing entries here updates the list on screen.
    /// </summary>
    public ObservableCollection<Enrichment> Enrichments { get; set; }
    public ListView ResultsListView { get; set; }

    public ResultsListScreen(IEnumerable<Enrichment> enrichments)
    {
        // The view is its own binding context, while each row's controls bind to their own
        // Enrichment item.
        BindingContext = this;

        Enrichments = new ObservableCollection<Enrichment>(enrichments);

        // HasUnevenRows lets each row take the height of its content, such as wrapped question
        // text.
        ResultsListView = new ListView
        {
            ItemsSource = Enrichments,
            HasUnevenRows = true,
            SeparatorVisibility = SeparatorVisibility.Default,
            SeparatorColor = Colors.White,
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            VerticalOptions = LayoutOptions.FillAndExpand,
        };

        // The template runs once per created row, so every row gets its own new controls.
        var resultCellTemplate = new DataTemplate(() =>
        {
            // Three columns: the index sized to its text, the question taking the remaining width,
            // and a fixed 50-unit column for the arrow.
            var mainLayout = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition{Width=GridLength.Auto},
                    new ColumnDefinition{Width=new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition{Width=new GridLength(50,GridUnitType.Absolute)},
                },

                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,

                RowSpacing = 0,
                ColumnSpacing = 15,

                Padding = 10
            };


            var question_Index = new Label
            {
                FontSize = 26,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.Orange,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // The path is resolved against the row's Enrichment, through its question property to
            // index.
            question_Index.SetBinding(Label.TextProperty, "question.index");


            var primaryLabel = new Label
            {
                FontSize = AppUtil.FontSize17,
                TextColor = Colors.Black,
                Opacity = 0.7,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            primaryLabel.SetBinding(Label.TextProperty, "question.text");



            // The arrow image is fixed and not bound, so every row shows the same icon.
            var expandIcon = new Image
            {
                Source = ImageSource.FromFile("up_arrow.png"),
                HeightRequest = 35,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
            };

            // Grid.Add takes the column before the row, so all three views share row 0.
            mainLayout.Add(question_Index, 0, 0);
            mainLayout.Add(primaryLabel, 1, 0);
            mainLayout.Add(expandIcon, 2, 0);

            return new ViewCell { View = mainLayout };
        });

        ResultsListView.ItemTemplate = resultCellTemplate;
        BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;
        Content = ResultsListView;
    }
}
