// Stands in for MAUI's Android platform classes: MauiApplication, MauiAppCompatActivity, MauiWebViewClient,
// Platform.CurrentActivity and the compatibility ToAndroid() colour conversion.
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    // Android creates it first: it builds the MAUI app and keeps its services and application.
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    // Creates the app's window when created; back goes to the window first.
    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        protected internal override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var platform = IPlatformApplication.Current;
            platform.Application.CreateWindow(new ActivationState(new MauiContext(platform.Services)));
        }

        public override void OnBackPressed()
        {
            if (!(IPlatformApplication.Current.Application.Windows.LastOrDefault()?.BackButtonClicked() ?? false))
                base.OnBackPressed();
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public class MauiWebViewClient : global::Android.Webkit.WebViewClient
    {
        /// <summary>
        /// This stub ignores the handler, so page loading and navigation in the web view are
        /// reported to nothing; the client in MAUI keeps the handler to pass those events on.
        /// </summary>
        public MauiWebViewClient(Microsoft.Maui.Handlers.WebViewHandler handler) { }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatform
    {
        extension(Platform)
        {
            public static global::Android.App.Activity CurrentActivity => global::Android.App.Activity.Current;
        }
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android
{
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Microsoft.Maui.Graphics.Color self) => new(self.ToInt());
    }
}
