/*
 * Tab bars and the pieces that draw them. ScrollTabBar puts its ScrollTabBarButtons in one
 * horizontal row and keeps at most one of them active by writing each button's IsActive, and every
 * button draws its colour and underline from its own IsActive. TabBarButton instead takes its
 * text, state and visibility from its BindingContext, an object with Value, IsActive and IsVisible
 * such as ScrollTabBarModel, and leaves what a tap does to its Command. DateTimeConverter turns a
 * date into the text of such a tab.
 */
using System.Globalization;
using System.Windows.Input;
using rallavio.Converters;
using rallavio.Util;

namespace rallavio;

/// <summary>
/// Horizontally scrolling row of ScrollTabBarButtons. Tapping a tab makes it the only active one
/// and raises OnTabSelected; SelectedTab is the active tab, or null when none is.
/// </summary>
public class ScrollTabBar : ScrollView
{
    /// <summary>
    /// The only child of the ScrollView; tabs are laid out in it with no gap between them.
    /// </summary>
    readonly StackLayout row = new() { Orientation = StackOrientation.Horizontal, Spacing = 0 };

    public event EventHandler OnTabSelected;

    public ScrollTabBar()
    {
        Orientation = ScrollOrientation.Horizontal;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        Content = row;
    }

    public List<ScrollTabBarButton> Tabs
    {
        get;
        // The list must not be null. The row is emptied first, so only the tabs of the latest list
        // are shown.
        set
        {
            field = value;
            row.Children.Clear();
            foreach (var tab in value)
            {
                // Each foreach pass has its own tab variable, so every recognizer activates the
                // tab it was added to.
                tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SetTabActive(tab)) });
                row.Children.Add(tab);
            }
        }
    }

    /// <summary>
    /// Null both when Tabs was never set and when no tab is active.
    /// </summary>
    public ScrollTabBarButton SelectedTab => Tabs?.FirstOrDefault(tab => tab.IsActive);

    /// <summary>
    /// Every tab is written, so the selected one ends up as the only active tab. A null or unknown
    /// tab leaves all tabs inactive, skips the scroll and still raises OnTabSelected. Tabs must be
    /// set before this is called.
    /// </summary>
    public void SetTabActive(ScrollTabBarButton selected)
    {
        foreach (var tab in Tabs) tab.IsActive = tab == selected;
        ScrollToSelectedTab();
        OnTabSelected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An id that no tab carries gives null, which clears the active tab as above.
    /// </summary>
    public void SetTapValue(int valueId) => SetTabActive(Tabs.FirstOrDefault(tab => tab.ValueId == valueId));

    public void ScrollToSelectedTab()
    {
        // The scroll is started but not awaited and is not animated, so the active tab jumps to
        // the centre of the bar.
        if (SelectedTab != null) ScrollToAsync(SelectedTab, ScrollToPosition.Center, false);
    }
}

/// <summary>
/// Caption of a ScrollTabBar; the active tab is drawn in the given colour and underlined.
/// </summary>
public class ScrollTabBarButton : ContentView
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ScrollTabBarButton));
    /// <summary>
    /// Two-way by default, so a binding to IsActive without a mode also writes the tab's state back
    /// to its source.
    /// </summary>
    public static readonly BindableProperty IsActiveProperty = BindableProperty.Create(nameof(IsActive), typeof(bool), typeof(ScrollTabBarButton), false, BindingMode.TwoWay);
    public static readonly BindableProperty ValueIdProperty = BindableProperty.Create(nameof(ValueId), typeof(int), typeof(ScrollTabBarButton));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    public int ValueId { get => (int)GetValue(ValueIdProperty); set => SetValue(ValueIdProperty, value); }

    public ScrollTabBarButton(Color activeColor)
    {
        var label = new Label { FontSize = AppUtil.FontSizeName, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(AppUtil.SPACE_UNIT, 0) };
        // Bound to the button itself rather than to its BindingContext, so the caption follows
        // Text and not any view model.
        label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
        // The converter picks between COLOR_TEXT and activeColor by IsActive.
        label.SetBinding(Label.TextColorProperty, new Binding(nameof(IsActive), source: this, converter: new BoolToValueConverter<Color>(AppUtil.COLOR_TEXT, activeColor)));
        var underline = new BoxView { Color = activeColor, HeightRequest = 3, VerticalOptions = LayoutOptions.End };
        underline.SetBinding(IsVisibleProperty, new Binding(nameof(IsActive), source: this));
        // Both children share the Grid's single cell, so the 3-unit underline (VerticalOptions
        // End) lies over the bottom edge of the label.
        Content = new Grid { Children = { label, underline } };
    }
}

public class ScrollTabBarModel : BindableBase
{
    public int Id { get; set => SetProperty(ref field, value); }
    public string Value { get; set => SetProperty(ref field, value); }
    public bool IsActive { get; set => SetProperty(ref field, value); }
    /// <summary>
    /// Starts true, so a new model's tab is visible until it is hidden.
    /// </summary>
    public bool IsVisible { get; set => SetProperty(ref field, value); } = true;
}

/// <summary>
/// Tab bound to a TabBarViewModel: shows its Value through the converter, filled with the colour
/// while active, and runs Command when tapped.
/// </summary>
public class TabBarButton : ContentView
{
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TabBarButton));

    public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    /// <summary>
    /// In MAUI a size request of -1 means none, so by default the tab is sized by its label.
    /// </summary>
    public TabBarButton(Color primColor, IValueConverter converter, double tabWidth = -1, double minimumTabWidth = -1, double height = -1)
    {
        WidthRequest = tabWidth;
        MinimumWidthRequest = minimumTabWidth;
        HeightRequest = height;
        var label = new Label { FontSize = AppUtil.FontSizeDefault, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, Padding = new Thickness(AppUtil.SPACE_UNIT, 0) };
        // These paths have no source, so they resolve against the BindingContext.
        label.SetBinding(Label.TextProperty, "Value", converter: converter);
        // The text and the background use the same two colours in swapped order, so the text
        // always contrasts with the fill: primColor on white in one state, white on primColor in
        // the other.
        label.SetBinding(Label.TextColorProperty, "IsActive", converter: new BoolToValueConverter<Color>(primColor, Colors.White));
        this.SetBinding(BackgroundColorProperty, "IsActive", converter: new BoolToValueConverter<Color>(Colors.White, primColor));
        this.SetBinding(IsVisibleProperty, "IsVisible");
        Content = label;
        // Runs Command with a null parameter, without asking CanExecute; a tab with no Command
        // does nothing.
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Command?.Execute(null)) });
    }

    /// <summary>
    /// Day tab: the DateTime value as a short date in the event's language.
    /// </summary>
    public TabBarButton(Color primColor, string language) : this(primColor, new DateTimeConverter("{0:ddd dd MMM}", language)) {}
}

/// <summary>
/// Formats a DateTime with the format string in the culture of the given language.
/// </summary>
public class DateTimeConverter(string format, string language) : IValueConverter
{
    /// <summary>
    /// The culture passed in is ignored in favour of one built from language on each call, and a
    /// name .NET does not know throws CultureNotFoundException. A null value becomes an empty
    /// string. With the day-tab format a value gives the short day name, a two-digit day and the
    /// short month name.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Format(new CultureInfo(language), format, value);

    /// <summary>
    /// One-way only; writing the text back to a date throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Navigation bar tab; bubbleLabel is its unread-count badge.
/// </summary>
public class EventTabButton : AbsoluteLayout
{
    /// <summary>
    /// Not set by this class; it is assigned from outside.
    /// </summary>
    public RoundLabel bubbleLabel;
}
