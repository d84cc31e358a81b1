// Stand-in for CommunityToolkit.Maui and CommunityToolkit.Maui.MediaElement (not served here):
// the two builder calls, MediaElement, and the namespaces that the app imports without using
// anything from them.

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        // The toolkit's views here need no handler, so there is nothing to register.
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.MediaElement
{
    public static class MediaElementAppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitMediaElement(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    // Plays a video. Without a screen, "playing" is a line on the console when the element is
    // placed on a page with ShouldAutoPlay set.
    public class MediaElement : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(string), typeof(MediaElement));
        public static readonly BindableProperty ShouldAutoPlayProperty =
            BindableProperty.Create(nameof(ShouldAutoPlay), typeof(bool), typeof(MediaElement), false);
        public static readonly BindableProperty ShouldShowPlaybackControlsProperty =
            BindableProperty.Create(nameof(ShouldShowPlaybackControls), typeof(bool), typeof(MediaElement), true);

        public string Source { get => (string)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public bool ShouldAutoPlay { get => (bool)GetValue(ShouldAutoPlayProperty); set => SetValue(ShouldAutoPlayProperty, value); }
        public bool ShouldShowPlaybackControls { get => (bool)GetValue(ShouldShowPlaybackControlsProperty); set => SetValue(ShouldShowPlaybackControlsProperty, value); }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null && ShouldAutoPlay && !string.IsNullOrEmpty(Source))
                Console.WriteLine($"[media] playing {Source}" + (ShouldShowPlaybackControls ? " (with controls)" : ""));
        }
    }
}

// Imported by the app, nothing used from them: a type gives each namespace its existence.
namespace CommunityToolkit.Maui.Core.Extensions { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Converters { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Alerts { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Storage { internal static class NamespaceMarker { } }
