// Stand-in for the hosting calls of Microsoft.Maui.Controls.Compatibility (not served here):
// no Xamarin.Forms renderers exist here, so there is nothing to register.
namespace Microsoft.Maui.Controls.Compatibility.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder) => builder;
    public static MauiAppBuilder ConfigureMauiCompatibilityHandlers(this MauiAppBuilder builder) => builder;
}
