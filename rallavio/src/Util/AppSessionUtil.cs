/*
 * Lazily builds and returns one static EvnezaService shared by all callers.
 */
namespace rallavio.Util;

public class AppSessionUtil
{
    private static EvnezaService? service;

    public AppSessionUtil() {}

    public static EvnezaService getEvnezaService()
    {
        if (service == null)
        {
            // The EVNEZA_API_ROOT variable is read only on first creation, so later changes to it
            // have no effect.
            service = new EvnezaService(Environment.GetEnvironmentVariable("EVNEZA_API_ROOT") ?? "https://api.service.example");
        }
        return service;
    }
}
