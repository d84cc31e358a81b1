// Stands in for Android.Views, Android.Views.InputMethods, Android.Widget, Android.Graphics.Drawables and Android.Webkit
// of .NET for Android: the content view, display size, keyboard, toasts, drawables and the web view client.
using Android.Graphics;
using Android.OS;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public ViewTreeObserver ViewTreeObserver { get; } = new();
        public IBinder WindowToken => null;
        public Android.Graphics.Drawables.Drawable Background { get; set; }

        public void ClearFocus() { }

        // The soft keyboard's height in pixels while it is up; the visible frame is the display above it.
        internal static int Keyboard;

        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            var m = Android.Content.Res.Resources.System.DisplayMetrics;
            outRect.Right = m.WidthPixels;
            outRect.Bottom = m.HeightPixels - Keyboard;
        }
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        public event EventHandler GlobalLayout;

        public void DispatchOnGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
    }

    public interface IMenu
    {
        bool HasVisibleItems { get; }
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new();
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new();
    }

    public class Display : Java.Lang.Object
    {
        public void GetSize(Point outSize)
        {
            var m = Android.Content.Res.Resources.System.DisplayMetrics;
            outSize.X = m.WidthPixels;
            outSize.Y = m.HeightPixels;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }

    public enum ShowFlags { Implicit = 1, Forced = 2 }

    // The soft keyboard (840 px high) comes up and goes down with a layout pass of the activity's content, as on Android.
    public class InputMethodManager : Java.Lang.Object
    {
        internal static InputMethodManager Instance { get; } = new();

        public bool ShowSoftInput(View view, ShowFlags flags) => Keyboard(840);

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => Keyboard(0);

        static bool Keyboard(int height)
        {
            if (View.Keyboard == height)
                return false;
            View.Keyboard = height;
            Android.App.Activity.Current?.FindViewById(Android.Resource.Id.Content).ViewTreeObserver.DispatchOnGlobalLayout();
            return true;
        }
    }
}

namespace Android.Views.Accessibility
{
    public class AccessibilityEvent : Java.Lang.Object { }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        string text;

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new() { text = text };

        public void Show() => Console.WriteLine("[toast] " + text);
    }
}

namespace Android.Graphics.Drawables
{
    public enum ShapeType { Rectangle = 0, Oval = 1 }

    public class Drawable : Java.Lang.Object { }

    public class GradientDrawable : Drawable
    {
        public void SetColor(Color argb) { }
        public void SetShape(ShapeType shape) { }
        public void SetStroke(int width, Color color) { }
    }
}

namespace Android.Webkit
{
    public class WebView : Android.Views.View { }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
    }
}
