// Stand-in for FFImageLoading.Maui (not served here). CachedImage is MAUI's Image with the
// loading options the app sets: MAUI loads the source, the cache duration goes on to a URI
// source's cache, and transformations act on the view (a circle is a clip). The other options
// are kept for whoever shows the image.

namespace FFImageLoading.Work
{
    public enum LoadingPriority { Lowest, Low, Normal, High, Highest }

    public interface ITransformation
    {
        void Apply(VisualElement view, Size size);
    }
}

namespace FFImageLoading.Transformations
{
    using FFImageLoading.Work;
    using Microsoft.Maui.Controls.Shapes;

    public class CircleTransformation : ITransformation
    {
        public CircleTransformation() : this(0, null) { }

        public CircleTransformation(double borderSize, string borderHexColor)
        {
            BorderSize = borderSize;
            BorderHexColor = borderHexColor;
        }

        public double BorderSize { get; }
        public string BorderHexColor { get; }

        /// <summary>
        /// Clips the view to the largest centred circle: a 200 x 100 view gets radius 50 at (100,
        /// 50). Unlike FFImageLoading, which crops the bitmap itself, nothing here draws BorderSize
        /// or BorderHexColor.
        /// </summary>
        public void Apply(VisualElement view, Size size)
        {
            var radius = Math.Min(size.Width, size.Height) / 2;
            view.Clip = new EllipseGeometry(new Point(size.Width / 2, size.Height / 2), radius, radius);
        }
    }
}

namespace FFImageLoading.Helpers
{
    public interface IMiniLogger
    {
        void Debug(string message);
        void Error(string errorMessage);
        void Error(string errorMessage, Exception ex);
    }
}

namespace FFImageLoading.Maui
{
    using FFImageLoading.Work;

    public class CachedImage : Image
    {
        public static readonly BindableProperty CacheDurationProperty = Create<TimeSpan?>(nameof(CacheDuration), null);
        public static readonly BindableProperty RetryCountProperty = Create(nameof(RetryCount), 3);
        public static readonly BindableProperty RetryDelayProperty = Create(nameof(RetryDelay), 250);
        public static readonly BindableProperty LoadingPlaceholderProperty = Create<ImageSource>(nameof(LoadingPlaceholder), null);
        public static readonly BindableProperty ErrorPlaceholderProperty = Create<ImageSource>(nameof(ErrorPlaceholder), null);
        public static readonly BindableProperty DownsampleToViewSizeProperty = Create(nameof(DownsampleToViewSize), false);
        public static readonly BindableProperty BitmapOptimizationsProperty = Create<bool?>(nameof(BitmapOptimizations), null);
        public static readonly BindableProperty LoadingPriorityProperty = Create(nameof(LoadingPriority), LoadingPriority.Normal);

        static BindableProperty Create<T>(string name, T defaultValue) =>
            BindableProperty.Create(name, typeof(T), typeof(CachedImage), defaultValue);

        public TimeSpan? CacheDuration { get => (TimeSpan?)GetValue(CacheDurationProperty); set => SetValue(CacheDurationProperty, value); }
        public int RetryCount { get => (int)GetValue(RetryCountProperty); set => SetValue(RetryCountProperty, value); }
        public int RetryDelay { get => (int)GetValue(RetryDelayProperty); set => SetValue(RetryDelayProperty, value); }
        public ImageSource LoadingPlaceholder { get => (ImageSource)GetValue(LoadingPlaceholderProperty); set => SetValue(LoadingPlaceholderProperty, value); }
        public ImageSource ErrorPlaceholder { get => (ImageSource)GetValue(ErrorPlaceholderProperty); set => SetValue(ErrorPlaceholderProperty, value); }
        public bool DownsampleToViewSize { get => (bool)GetValue(DownsampleToViewSizeProperty); set => SetValue(DownsampleToViewSizeProperty, value); }
        public bool? BitmapOptimizations { get => (bool?)GetValue(BitmapOptimizationsProperty); set => SetValue(BitmapOptimizationsProperty, value); }
        public LoadingPriority LoadingPriority { get => (LoadingPriority)GetValue(LoadingPriorityProperty); set => SetValue(LoadingPriorityProperty, value); }

        public List<ITransformation> Transformations { get; set; } = new();

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if ((propertyName == SourceProperty.PropertyName || propertyName == nameof(CacheDuration))
                && Source is UriImageSource uri && CacheDuration is TimeSpan duration)
            {
                uri.CachingEnabled = true;
                uri.CacheValidity = duration;
            }
        }

        /// <summary>
        /// Transformations act only once the view has a positive size, and again at each new size,
        /// on the view rather than on the decoded image as in FFImageLoading.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0)
                foreach (var transformation in Transformations)
                    transformation.Apply(this, new Size(width, height));
        }
    }

    // SVG sources load like any other here.
    public class SvgCachedImage : CachedImage { }
}
