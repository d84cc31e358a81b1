/*
 * Builds the row shown for a schedule block, plus two helpers: a value converter driven by a
 * delegate and a scroll view whose measure invalidation can be switched off. The row's labels,
 * icon and chevron bind to paths on the BindingContext, which the tap handler reads as a
 * BlockModel, so nothing shows until a context is assigned. A tap opens the block's first item
 * through the caller's callback. The scroll view's overrides pass straight to the base class
 * except one, which a public flag can silence.
 */
using Microsoft.Maui.Controls.Shapes;
using rallavio.Converters;
using rallavio.Util;
using System.Runtime.CompilerServices;
using static Mopups.Services.MopupService;
using SkiaSharp;

namespace rallavio.Views.NewScheduleList;

public class BreakCell : ContentView
{
    /// <summary>
    /// openAction receives FirstBlock when the row is tapped and that block has detail.
    /// </summary>
    public BreakCell(Event currentEvent, Action<BlockItem> openAction)
    {
        var mainLabel = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            FontAttributes = FontAttributes.None,
            LineBreakMode = LineBreakMode.NoWrap
        };

        // The binding paths resolve against the BindingContext set later, so a missing property
        // just leaves the text empty.
        mainLabel.SetBinding(Label.TextProperty, "StartTime");
        mainLabel.SetBinding(Label.TextColorProperty, "TextColor");

        var forName = new Label
        {
            FontSize = AppUtil.FontSizeName,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Start
        };
        forName.SetBinding(Label.TextColorProperty, "TextColor");
        forName.SetBinding(Label.TextProperty, "FirstBlock.Name");


        // This fixed Color only holds until the TextColor binding below supplies a value.
        var iconImage = new ColorizedImage()
        {
            Source = "location_icon_white.png",
            Aspect = Aspect.AspectFit,
            Color = AppUtil.HEADER_SCHEDULE_LIST_COLOR.MultiplyAlpha(0.8f),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = AppUtil.LocationImage,
            WidthRequest = AppUtil.LocationImage
        };

        iconImage.SetBinding(ColorizedImage.ColorProperty, "TextColor");
        iconImage.SetBinding(IsVisibleProperty, "FirstBlock.HasLocation");


        var locationLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            FontSize = AppUtil.FontSizeName,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR.MultiplyAlpha(0.6f),
            LineBreakMode = LineBreakMode.WordWrap
        };
        // The label's preset TextColor is likewise replaced by the TextColor binding on the next
        // line.
        locationLabel.SetBinding(Label.TextProperty, "FirstBlock.Location");
        locationLabel.SetBinding(Label.TextColorProperty, "TextColor");


        // The icon column sizes to the icon and the label takes the rest. For a label that wraps
        // onto several lines, the icon stays vertically centred beside it.
        var locationGrid = new Grid
        {
            ColumnSpacing = 3,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
            },
        };

        locationGrid.Add(iconImage, 0, 0);
        locationGrid.Add(locationLabel, 1, 0);
        // Hiding the whole grid, not only the icon, lets the Auto-height second row collapse when
        // a block has no location.
        locationGrid.SetBinding(IsVisibleProperty, "FirstBlock.HasLocation");


        // Columns hold the start time (Auto), the name over the location (Star) and the chevron
        // (Auto). The row shrinks to its content because it is start-aligned.
        Grid main = new Grid
        {
            Padding = new Thickness(43, 10, 13, 10),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            ColumnSpacing = 15,
            RowSpacing = 2,
            BackgroundColor = Colors.White,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto)  },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)   },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
            },
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
            },
        };
        main.GestureRecognizers.Add(new TapGestureRecognizer { Command = new DebounceCommand(async () =>
        {
            // The context is read at tap time, so the callback gets whichever block is bound now,
            // even if the cell was reused.
            var data = (BindingContext as BlockModel).FirstBlock;
            // This uses the same HasNoDetail flag that hides the chevron, so only rows showing a
            // chevron respond to taps.
            if (!data.HasNoDetail)
            {
                openAction(data);
            }
        })});
        main.Add(mainLabel, 0, 0);
        main.Add(forName, 1, 0);

        var separator = new BoxView { HeightRequest = 1 };
        separator.SetBinding(BoxView.ColorProperty, "TextColor");

        var greaterImage = new Image
        {
            Source = "next.png",
            HeightRequest = AppUtil.RightImageHeight,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };

        // In cel zien
        greaterImage.SetBinding(IsVisibleProperty, "FirstBlock.HasNoDetail", converter: new TypeValueConverter<bool, bool>(x => !x));

        // Gehele blok verbergen
        this.SetBinding(IsVisibleProperty, "FirstBlock.InFilter");

        main.Add(greaterImage, 2, 0);

        main.Add(locationGrid, 1, 1);
        // Spanning both rows keeps the chevron centred against the name and location lines
        // together.
        Grid.SetRowSpan(greaterImage, 2);
        // Zero spacing puts the 1-unit separator directly under the row, coloured to match the
        // text.
        var layout = new StackLayout
        {
            Padding = new Thickness(0),
            Children =
            {
                main,
                separator
            },
            Spacing = 0
        };

        this.Content = layout;
    }
}

/// <summary>
/// Wraps a delegate as a one-way binding converter. The incoming value is cast to TSOURCE, so a
/// value of another type makes the cast throw.
/// </summary>
public class CustomConverter<TSOURCE, TVIEW> : IValueConverter
{
    Func<TSOURCE, TVIEW> _func;
    public CustomConverter(Func<TSOURCE, TVIEW> func)
    {
        _func = func;
    }
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return _func((TSOURCE)value);
    }

    /// <summary>
    /// Supports only source-to-view bindings; a TwoWay binding that writes back reaches this throw.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}


/// <summary>
/// Every override forwards to ScrollView except InvalidateMeasure.
/// </summary>
public class CustomScrollView : ScrollView
{
    /// <summary>
    /// Code outside the class sets this to true to drop measure invalidations, for example around
    /// bulk changes, and sets it back to false afterwards.
    /// </summary>
    public bool InvalidateMeasureCall { get; set; }

    protected override bool ShouldInvalidateOnChildAdded(View child)
    {
        return base.ShouldInvalidateOnChildAdded(child);
    }

    protected override void OnChildAdded(Element child)
    {
        base.OnChildAdded(child);
    }

    protected override bool ShouldInvalidateOnChildRemoved(View child)
    {
        return base.ShouldInvalidateOnChildRemoved(child);
    }

    protected override void OnChildRemoved(Element child, int i0)
    {
        base.OnChildRemoved(child, i0);
    }

    protected override void OnChildMeasureInvalidated()
    {
        base.OnChildMeasureInvalidated();
    }

    protected override void InvalidateLayout()
    {
        base.InvalidateLayout();
    }

    protected override Microsoft.Maui.SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
    {
        return base.OnMeasure(widthConstraint, heightConstraint);
    }

    protected override void InvalidateMeasure()
    {
        // While the flag is set, a re-measure request is discarded, not deferred. Layout stays
        // stale until a later invalidation arrives with the flag cleared.
        if (!InvalidateMeasureCall)
        {
            base.InvalidateMeasure();
        }
    }


}
