/*
 * Builds a fixed comparison view for two options, with one column each: a figure image whose
 * height grows with that option's percentage, then the percentage in bold, then the option's
 * label. The constructor does all the work and sets the finished grid as content, so nothing
 * changes after creation.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio.Views.Components;

public class HumanGraphView : ContentView
{
  public HumanGraphView(string option1Label, double option1Percentage, string option2Label, double option2Percentage)
  {
    var maxPercentage = option1Percentage >= option2Percentage ? option1Percentage : option2Percentage;
    // Figures are drawn at 3 units per percentage point, so the row is sized to the taller figure plus its vertical margin.
    // For 60 and 40, the row is 200 high and the figures are 180 and 120. If both shares are zero,
    // the row holds only the margin.
    var humanHeight = (int)(3 * maxPercentage) + 20;


    // Two equal star columns give both figures the same width, and the first row is fixed at the
    // computed height so the taller figure fits.
    var grid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitionCollection {
        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
      },
      RowDefinitions = new RowDefinitionCollection {
        new RowDefinition { Height = new GridLength(humanHeight, GridUnitType.Absolute) },
        new RowDefinition { Height = GridLength.Auto },
        new RowDefinition { Height = GridLength.Auto }
      },
      ColumnSpacing = 50,
      VerticalOptions = LayoutOptions.StartAndExpand,
      HorizontalOptions = LayoutOptions.Center,
    };

    // The red figure is sized by option 2's share and goes in column 1, above option 2's labels.
    var human1 = new Image
    {
      Source = ImageSource.FromFile("human_red.png"),
      HeightRequest = option2Percentage * 3,
      HorizontalOptions = LayoutOptions.Center,
      VerticalOptions = LayoutOptions.End,
      Margin = new Thickness(0, 10),
      Aspect = Aspect.AspectFit,
    };

    // The green figure is sized by option 1's share and goes in column 0. A margin of 10 above and
    // below makes up the 20 added to the row height, and End alignment keeps both figures on a
    // shared baseline.
    var human2 = new Image
    {
      Source = ImageSource.FromFile("human_green.png"),
      HeightRequest = option1Percentage * 3,
      HorizontalOptions = LayoutOptions.Center,
      VerticalOptions = LayoutOptions.End,
      Margin = new Thickness(0, 10),
      Aspect = Aspect.AspectFit,
    };

    grid.Add(human2, 0, 0);
    grid.Add(human1, 1, 0);

    // The "0.0" format rounds to one decimal, so 33.333 shows as 33.3% and 50 as 50.0%, using the
    // current culture's separator.
    var option1PercentageLabel = new Label
    {
      TextColor = Colors.Black,
      FontAttributes = FontAttributes.Bold,
      FontSize = 18,
      Text = $"{option1Percentage.ToString("0.0")}%",
      HorizontalOptions = LayoutOptions.Center,
      HorizontalTextAlignment = TextAlignment.Center,
    };

    var option1NameLabel = new Label
    {
      TextColor = Colors.Black,
      FontSize = 14,
      Text = option1Label,
      Opacity = .7,
      HorizontalOptions = LayoutOptions.Center,
      HorizontalTextAlignment = TextAlignment.Center,
    };

    var option2PercentageLabel = new Label
    {
      TextColor = Colors.Black,
      FontAttributes = FontAttributes.Bold,
      FontSize = 18,
      Text = $"{option2Percentage.ToString("0.0")}%",
      HorizontalOptions = LayoutOptions.Center,
      HorizontalTextAlignment = TextAlignment.Center,
    };

    var option2NameLabel = new Label
    {
      TextColor = Colors.Black,
      FontSize = 14,
      Text = option2Label,
      Opacity = .7,
      HorizontalOptions = LayoutOptions.Center,
      HorizontalTextAlignment = TextAlignment.Center,
    };

    // Percentages go in row 1 and names in row 2, both auto-sized below the figure row.
    grid.Add(option1PercentageLabel, 0, 1);
    grid.Add(option1NameLabel, 0, 2);
    grid.Add(option2PercentageLabel, 1, 1);
    grid.Add(option2NameLabel, 1, 2);

    Content = grid;
  }
}
