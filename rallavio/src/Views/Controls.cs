namespace rallavio;

public class ZALRARELCell : ViewCell {}

/// <summary>
/// Entry with a border (drawn by the platform handler) and a return key chosen by the app.
/// Completes follows Completed; SearchCompleted is left to a handler with its own search key.
/// </summary>
public class ZALRARELEntry : Entry
{
    public Color BorderColor { get; set { field = value; OnPropertyChanged(); } }
    public double BorderWidth { get; set { field = value; OnPropertyChanged(); } }
    public double CornerRadius { get; set { field = value; OnPropertyChanged(); } }
    public bool CenterTextVertical { get; set { field = value; VerticalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start; } }

    public ReturnButtonType ReturnButtonType
    {
        get;
        set { field = value; ReturnType = value == ReturnButtonType.Search ? ReturnType.Search : ReturnType.Go; }
    }

    public event EventHandler SearchCompleted;
    public event EventHandler Completes;

    public ZALRARELEntry()
    {
        Completed += (s, e) => Completes?.Invoke(s, e);
    }
}

/// <summary>
/// WebView that reports its current address in Uri and raises LoadFinished when a page has loaded
/// (both set by the platform client).
/// </summary>
public class ZALRARELWebView : WebView
{
    public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(Uri), typeof(ZALRARELWebView));

    public Uri Uri
    {
        get => (Uri)GetValue(UriProperty);
        set => SetValue(UriProperty, value);
    }

    public bool AutoResize { get; set; }

    public event EventHandler LoadFinished;

    public void OnLoadFinished(object sender, EventArgs e) => LoadFinished?.Invoke(sender, e);
}

public class ZALRARELWebViewHandler : Microsoft.Maui.Handlers.WebViewHandler
{
#if __ANDROID__
    protected override void ConnectHandler(Android.Webkit.WebView platformView)
    {
        base.ConnectHandler(platformView);
        platformView.SetWebViewClient(new Platforms.ZALRARELWebViewClient(this));
    }
#endif
}

public class CustomEditor : Editor
{
    public Color BorderColor { get; set { field = value; OnPropertyChanged(); } }
    public double CornerRadius { get; set { field = value; OnPropertyChanged(); } }
    public bool HasBorder { get; set { field = value; OnPropertyChanged(); } }
    public bool IsKeyboardDoneButton { get; set { field = value; OnPropertyChanged(); } }
    public bool HasLeftPadding { get; set { field = value; OnPropertyChanged(); } }
}

public class CustomSearchBar : SearchBar
{
    public double BorderWidth { get; set { field = value; OnPropertyChanged(); } }

    /// <summary>
    /// Runs when the text is cleared, which is what the cancel button does.
    /// </summary>
    public Action OnCancelClicked { get; set; }

    public CustomSearchBar()
    {
        TextChanged += (s, e) =>
        {
            if (string.IsNullOrEmpty(e.NewTextValue) && !string.IsNullOrEmpty(e.OldTextValue)) OnCancelClicked?.Invoke();
        };
    }
}

public class CustomStackLayout : StackLayout
{
    public bool HasBorder { get; set { field = value; OnPropertyChanged(); } }
    public bool HasBottomShadow { get; set { field = value; OnPropertyChanged(); } }
    public Color BorderColor { get; set { field = value; OnPropertyChanged(); } }
    public double BorderWidth { get; set { field = value; OnPropertyChanged(); } }
    public double CornerRadius { get; set { field = value; OnPropertyChanged(); } }
}

public class ParentStackLayout : StackLayout {}

/// <summary>
/// Image tinted with Color by the platform handler.
/// </summary>
public class ColorizedImage : Image
{
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(ColorizedImage));

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }
}
