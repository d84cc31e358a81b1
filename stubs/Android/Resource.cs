// Stands in for the resource designer that .NET for Android generates from the head's resources: the ids it names.
namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public class Drawable
        {
            public const int Icon = 0x7f080001;
            public const int ic_cancel = 0x7f080002;
            public const int notification = 0x7f080003;
            public const int notification_alt = 0x7f080004;
        }
    }

    public class Resource : ResourceConstant { }
}
