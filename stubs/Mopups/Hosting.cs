// Stand-in for Mopups' service registration (package not served here): makes the popup
// navigation available from the app's services.
using Mopups.Interfaces;
using Mopups.Services;

namespace Mopups.Hosting;

public static class MopupsServiceCollectionExtensions
{
    public static IServiceCollection AddMopupsDialogs(this IServiceCollection services)
    {
        services.AddSingleton(MopupService.Instance);
        return services;
    }
}
