// Stand-in for SkiaSharp.Views.Maui.Controls (not served here): SKCanvasView draws with the real
// SkiaSharp onto a surface of the view's size each time it is invalidated or resized, and takes
// touches from whoever plays the screen (SendTouch).
using SkiaSharp;

namespace SkiaSharp.Views.Maui
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public enum SKTouchAction { Pressed, Released }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(SKTouchAction actionType, SKPoint location)
        {
            ActionType = actionType;
            Location = location;
        }

        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            color == null ? SKColors.Transparent
            : new SKColor((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255), (byte)(color.Alpha * 255));
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKCanvasView : View
    {
        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        // Size in pixels: the laid-out size, else the requested size, else 100 x 100; times the
        // display density (1 when the display tells none).
        public void InvalidateSurface()
        {
            double width = Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : 100;
            double height = Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : 100;
            double density = DeviceDisplay.Current.MainDisplayInfo.Density;
            if (density <= 0) density = 1;
            var info = new SKImageInfo((int)Math.Ceiling(width * density), (int)Math.Ceiling(height * density));
            using var surface = SKSurface.Create(info);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0)
                InvalidateSurface();
        }

        // A touch at a point in pixels, as the platform view reports it; true when handled.
        public bool SendTouch(SKTouchAction action, SKPoint location)
        {
            if (!EnableTouchEvents)
                return false;
            var args = new SKTouchEventArgs(action, location);
            Touch?.Invoke(this, args);
            return args.Handled;
        }
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        // SKCanvasView needs no handler here.
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
