/*
 * Builds one 44-unit-high row of a filter list: a checkbox image, the option name in upper case,
 * its count and, optionally, a user icon, with a horizontal progress bar drawn behind the first
 * columns to show the option's share. The row tracks its own selected state. checkUncheckListener
 * flips that state and CheckedListener forces it on, and both restyle the checkbox image, the name
 * colour, the row background and the bar colour from the CategoryOption's colour string.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Extensions;
using rallavio.Util;
using ColumnDefinition = Microsoft.Maui.Controls.ColumnDefinition;
using Grid = Microsoft.Maui.Controls.Grid;
using RowDefinition = Microsoft.Maui.Controls.RowDefinition;
using TextAlignment = Microsoft.Maui.TextAlignment;

namespace rallavio;

public class FilterCategoryOptionItemLayout : Grid
{
    private bool isSelected;
    private Image checkBoxImage;
    private Label labelOptionName;
    private ProgressBarView progressBar;

    public string CategoryName;

    public FilterCategoryOptionItemLayout(string checkBoxImagePath, string optionName, int count, string color, double progress, bool userIconVisibility = true)
    {
        HorizontalOptions = LayoutOptions.Fill;
        HeightRequest = 44;
        ColumnSpacing = 5;
        Margin = new Thickness(0, 0, 0, 0);
        RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = 44 } };
        // Four columns: 30 for the checkbox, the rest for the name, 40 for the count and 25 for
        // the optional icon.
        ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition { Width = 30 },
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = 40 },
            new ColumnDefinition { Width = 25 }
        };

        // The bar starts in the lightened option colour, which is the same unselected look that
        // checkUncheckListener restores.
        var backgroundColor = ViewUtil.parseColor(color).Light();

        checkBoxImage = new Image() {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = AppUtil.RightImageHeight,
            WidthRequest = AppUtil.RightImageHeight,
            Source = checkBoxImagePath,
        };

        labelOptionName = new Label()
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(5, 0, 0, 0),
            Text = optionName?.ToUpper() ?? string.Empty,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2,
            TextColor = Colors.Black,
            FontSize = AppUtil.HEADER_FONT_SIZE,
            FontAttributes = FontAttributes.Bold
        };

        var countOfOptionLabel = new Label
        {
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalOptions = LayoutOptions.Center,
            Text = Convert.ToString(count),
            TextColor = AppUtil.COLOR_BLACK,
            Padding = new Thickness(0, 0, 5, 0)
        };

        progressBar = new ProgressBarView
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Progress = progress * 100,
            HeightRequest = 44,
            Color = backgroundColor,
            BackgroundColor = Colors.Transparent
        };

        // The bar is added first and shares cell (0,0) with the checkbox, so it is drawn
        // underneath the checkbox and, after the span set below, underneath the name too.
        this.Add(progressBar, 0, 0);
        this.Add(checkBoxImage, 0, 0);
        this.Add(labelOptionName, 1, 0);
        this.Add(countOfOptionLabel, 2, 0);

        Grid.SetColumnSpan((BindableObject)progressBar, 2);
        // Without the icon, the count spans columns 2 and 3 and takes the 25 units the icon would
        // use.
        Grid.SetColumnSpan((BindableObject)countOfOptionLabel, userIconVisibility ? 1 : 2);

        if (userIconVisibility)
        {
            var iconTextLabel = new Label
            {
                Text = Char.ConvertFromUtf32(0xf007),
                TextColor = Colors.Black,
                FontSize = AppUtil.RightImageHeight,
                FontFamily = Views.Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            this.Add(iconTextLabel, 3, 0);
        }
        // The row starts unselected whatever image was passed in, so the first
        // checkUncheckListener call selects it.
        isSelected = false;
    }

    public void checkUncheckListener(CategoryOption option)
    {
        // Flip the state, then apply the matching look: selected uses the full colour for the bar
        // and a light tint for the row, while unselected gives a white row with a tinted bar.
        isSelected = !isSelected;

        if(isSelected) 
        { 
            checkBoxImage.Source = "check.png";
            labelOptionName.TextColor = Colors.White;
            this.BackgroundColor = ViewUtil.parseColor(option.color).Light();
            progressBar.Color = ViewUtil.parseColor(option.color);
            return;
        }

        checkBoxImage.Source = "uncheck_filled.png";
        labelOptionName.TextColor = Colors.Black;
        this.BackgroundColor = ViewUtil.parseColor("#FFFFFF");
        progressBar.Color = ViewUtil.parseColor(option.color).Light();
    }

    public void CheckedListener(CategoryOption option)
    {
        // Sets selected unconditionally, so repeated calls keep the row selected and a later
        // checkUncheckListener call deselects it.
        isSelected = true;
        checkBoxImage.Source = "check.png";
        labelOptionName.TextColor = Colors.White;
        this.BackgroundColor = ViewUtil.parseColor(option.color).Light();
        progressBar.Color = ViewUtil.parseColor(option.color);
    }
}
