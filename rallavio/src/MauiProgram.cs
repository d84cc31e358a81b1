using Acr.UserDialogs;
using ZXing.Net.Maui.Controls;
using FFImageLoading.Maui;
using Microsoft.Extensions.Logging;
using SkiaSharp.Views.Maui.Controls.Hosting;
using CommunityToolkit.Maui;
using Sentry;
using Sentry.Maui;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.MediaElement;
using rallavio.Views.Components;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Controls.Compatibility.Hosting;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using CommunityToolkit.Maui.Core;
using OxyPlot.Maui.Skia;
using Mopups.Hosting;
using CommunityToolkit.Maui.Storage;

namespace rallavio;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();

		builder.UseSentry(options =>
		{
            // The DSN is the only required option.
            options.Dsn = Configuration.SENTRY_URI;

            // Use debug mode if you want to see what the SDK is doing.
            // Debug messages are written to stdout with Console.Writeline,
            // and are viewable in your IDE's debug console or with 'adb logcat', etc.
            // This option is not recommended when deploying your application.
            options.Debug = false;

            // Sample rate for tracing, relative to traces_sample_rates in the Sentry dashboard
            // We recommend you adjust this value in production.
            options.TracesSampleRate = 0.05;

            // Captures request data, cookies and headers (like user IP address)
            options.SendDefaultPii = false;

            // Hooking into the before send event to remove sensitive data before sending it 
            options.SetBeforeSend((sentryEvent, hint) =>
            {
                //Remove sensitive data from the event before sending it

                sentryEvent.ServerName = null; // Remove server name
                sentryEvent.Contexts.Device.BootTime = null; // Remove boot time
                sentryEvent.Contexts.Device.StorageSize = null; // Remove storage size
                return sentryEvent;
            });
        });

		builder
			.ConfigureMauiHandlers(handlers =>
			{
				handlers.AddHandler(typeof(ZALRARELWebView), typeof(ZALRARELWebViewHandler));
			})
			.UseSkiaSharp()
			.ConfigureEffects(effects => {})
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.UseMauiCommunityToolkitMediaElement()
			.UseMauiCompatibility()
			.ConfigureMauiCompatibilityHandlers();

#if __ANDROID__
		Microsoft.Maui.Handlers.ElementHandler.ElementMapper.AppendToMapping(nameof(CustomEditor), (handler, view) =>
		{
			if (view is CustomEditor)
				CustomEditorMapper.Map(handler, view);
		});

		Microsoft.Maui.Handlers.ElementHandler.ElementMapper.AppendToMapping(nameof(RoundLabel), (handler, view) =>
		{
			if (view is RoundLabel)
				RoundLabelMapper.Map(handler, view);
		});

		Microsoft.Maui.Handlers.ElementHandler.ElementMapper.AppendToMapping(nameof(SwipeContextMenu), (handler, view) =>
		{
			if (view is SwipeContextMenu)
				SwipeContextMenuMapper.Map(handler, view);
		});

		Microsoft.Maui.Handlers.SearchBarHandler.Mapper.AppendToMapping(nameof(SearchBar), (h, v) => 
			{
				var ends = h.PlatformView.GetChildrenOfType<Android.Widget.ImageView>();

				foreach (var end in ends)
				{
					end.SetColorFilter(Colors.DarkGray.ToPlatform());
				}
			});

		Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping(nameof(Picker), (handler, view) =>
		{
			var titleColor = view.TitleColor;
			if (titleColor != null)
				(handler.PlatformView as Android.Widget.TextView).SetHintTextColor(titleColor.ToPlatform());
		});
#endif

		builder.Services.AddMopupsDialogs();
		RetryPolicyService.Initialize();

		builder.Services.AddMopupsDialogs();

		return builder.Build();
	}
}
