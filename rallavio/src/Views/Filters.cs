using Microsoft.Maui.Controls.Shapes;
using rallavio.Util;

namespace rallavio;

/// <summary>
/// Bar of the selected filters: the chips' WrapLayout at index 0 and the clear icon (a
/// ContentView) at index 1.
/// </summary>
public class FilterLayout : Grid
{
    public FilterLayout()
    {
        ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto));
        this.Add(new WrapLayout(), 0, 0);
        this.Add(new ContentView
        {
            Padding = 5,
            VerticalOptions = LayoutOptions.Start,
            Content = new Image { Source = "clear_icon.png", HeightRequest = AppUtil.RightImageHeight, WidthRequest = AppUtil.RightImageWidth }
        }, 1, 0);
    }
}

/// <summary>
/// Chip for one selected filter option, filled with the option's colour.
/// </summary>
public class FilterButtonLayout : Border
{
    public FilterButtonLayout(string name, string color)
    {
        BackgroundColor = ViewUtil.parseColor(color);
        Stroke = BackgroundColor;
        StrokeShape = new RoundRectangle { CornerRadius = 12 };
        Padding = new Thickness(10, 4);
        Content = new Label { Text = name, TextColor = Colors.White, FontSize = AppUtil.FontSizeDetails };
    }
}

/// <summary>
/// Header row of a filter category: optional icon, title, the number of selected options and
/// an expand arrow. The option layout (and subtitle) below it show only while expanded.
/// </summary>
public class FilterCategoryItemLayout : Grid
{
    readonly Label countLabel;
    readonly Image expandImage;
    public bool isExpanded;

    public FilterCategoryItemLayout(Color color, string title, string icon = null, string expandIcon = "ic_expand.png")
    {
        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 10);
        ColumnSpacing = 5;
        ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto));
        if (icon != null) this.Add(new Image { Source = icon, HeightRequest = AppUtil.RightImageHeight }, 0, 0);
        this.Add(new Label { Text = title?.ToUpper(), TextColor = color, FontSize = AppUtil.HEADER_FONT_SIZE, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, 1, 0);
        this.Add(countLabel = new Label { TextColor = color, FontSize = AppUtil.HEADER_FONT_SIZE, VerticalOptions = LayoutOptions.Center }, 2, 0);
        this.Add(expandImage = new Image { Source = expandIcon, HeightRequest = AppUtil.RightImageHeight, WidthRequest = AppUtil.RightImageWidth }, 3, 0);
    }

    public void expandCollapseListener(int selectedCount, View options, View subTitle = null) => Show(!isExpanded, selectedCount, options, subTitle);

    /// <summary>
    /// Initial state: collapsed, except a lone category (RightAligned), which starts expanded
    /// without the arrow, so its count moves to the right edge.
    /// </summary>
    public void SetCatergoryExpand(View options, View subTitle = null, int selectedCount = 0, bool RightAligned = false)
    {
        expandImage.IsVisible = !RightAligned;
        Show(RightAligned, selectedCount, options, subTitle);
    }

    void Show(bool expanded, int selectedCount, View options, View subTitle)
    {
        isExpanded = options.IsVisible = expanded;
        if (subTitle != null) subTitle.IsVisible = expanded;
        countLabel.Text = selectedCount > 0 ? selectedCount.ToString() : "";
        expandImage.Rotation = expanded ? 180 : 0;
    }
}

/// <summary>
/// Bar filled to Progress percent (0 to 100) with Color.
/// </summary>
public class ProgressBarView : Grid
{
    readonly BoxView bar = new();

    public ProgressBarView()
    {
        this.Add(bar, 0, 0);
    }

    public double Progress
    {
        get;
        set
        {
            field = value;
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(new GridLength(value, GridUnitType.Star)), new ColumnDefinition(new GridLength(100 - value, GridUnitType.Star)));
        }
    }

    public Color Color { get => bar.Color; set => bar.Color = value; }
}

/// <summary>
/// Rounded, bordered box around its content.
/// </summary>
public class BorderContentView : Border
{
    public Color BorderColor { get; set { field = value; Stroke = value; } }
    public double BorderWidth { get => StrokeThickness; set => StrokeThickness = value; }
    public double CornerRadius { get; set { field = value; StrokeShape = new RoundRectangle { CornerRadius = value }; } }
    public Color FillColor { get => BackgroundColor; set => BackgroundColor = value; }
}
