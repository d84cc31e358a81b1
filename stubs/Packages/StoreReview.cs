// Stand-in for Plugin.StoreReview (not served here): there is no store to open, so it says what
// it was asked to open.
namespace Plugin.StoreReview;

public static class CrossStoreReview
{
    public static StoreReview Current { get; } = new StoreReview();
}

public class StoreReview
{
    public void OpenStoreReviewPage(string appId) => Console.WriteLine($"[store review] not opened here: {appId}");
}
