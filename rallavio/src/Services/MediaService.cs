using rallavio.Util;

namespace rallavio;

/// <summary>
/// Sends a new profile photo (JPEG) to the server; after a successful upload the current user is
/// read again, so the new photo address shows.
/// </summary>
public static class UploadImage
{
    public static async Task<bool> UploadImageOnServer(Stream image)
    {
        var uploaded = await AppSessionUtil.getEvnezaService().UploadPhotoAsync(image);
        if (uploaded)
            await App.InitializeUser();
        return uploaded;
    }
}

/// <summary>
/// The LinkedIn sign-in address. Its root comes from EVNEZA_LINKEDIN_ROOT when set, otherwise it
/// is LinkedIn's authorization page; client id, redirect and scope come from Configuration.
/// </summary>
public class LinkedinOauthService
{
    static readonly string AuthorizeRoot = Environment.GetEnvironmentVariable("EVNEZA_LINKEDIN_ROOT") ?? "https://www.linkedin.com/oauth/v2/authorization";

    public string LoginURI()
    {
        return $"{AuthorizeRoot}?response_type=code&client_id={Uri.EscapeDataString(Configuration.LINKEDIN_KEY)}" +
               $"&redirect_uri={Uri.EscapeDataString(Configuration.LINKEDIN_CALLBACK)}&state={Guid.NewGuid():N}&scope={Uri.EscapeDataString(Configuration.LINKEDIN_SCOPE)}";
    }
}

/// <summary>
/// Called once at start-up. No shared retry policy is read anywhere: requests retry where they
/// are made (DataRequester, AppUtil.DoWithRetryAsync, RestQueueService), so nothing is set up.
/// </summary>
public static class RetryPolicyService
{
    public static void Initialize()
    {
    }
}
