// Stands in for the Plugin.CurrentActivity package and the Org.Apache.Http.Cookie binding that the head imports.
using Android.App;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new();

        public Activity Activity { get; private set; }

        public void Init(Activity activity, Bundle bundle) => Activity = activity;
    }
}

namespace Org.Apache.Http.Cookie
{
    public interface ICookie { }
}
