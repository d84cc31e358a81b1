// Stand-in for Sentry.Maui (not served here): UseSentry hands the options on to the real Sentry
// SDK. A DSN that Sentry cannot parse (the code ships a placeholder) leaves Sentry off, with a line.
namespace Sentry.Maui;

public static class SentryMauiAppBuilderExtensions
{
    public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryOptions> configure)
    {
        var options = new SentryOptions();
        configure(options);
        try
        {
            SentrySdk.Init(options);
        }
        catch (UriFormatException e)
        {
            Console.WriteLine($"[sentry] not started: DSN '{options.Dsn}': {e.Message}");
        }
        return builder;
    }
}
