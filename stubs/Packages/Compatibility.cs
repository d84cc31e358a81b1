// Stand-in for the hosting calls of Microsoft.Maui.Controls.Compatibility (not served here):
// no Xamarin.Forms renderers exist here, so there is nothing to register; the compatibility layouts are switched on.
namespace Microsoft.Maui.Controls.Compatibility.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder)
    {
        typeof(Application).Assembly.GetType("Microsoft.Maui.Controls.Hosting.CompatibilityCheck")
            .GetMethod("UseCompatibility", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Invoke(null, null);
        return builder;
    }
    public static MauiAppBuilder ConfigureMauiCompatibilityHandlers(this MauiAppBuilder builder) => builder;
}
