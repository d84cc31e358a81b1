/*
 * Builds a cached image source from a URI string, with cached copies kept valid for five days.
 */
using Microsoft.Maui.Controls;

namespace rallavio
{
    public class ImageUtil
    {
        public static UriImageSource GetImageByURI(string uri)
        {
            return new UriImageSource
            {
                Uri = new Uri(uri),
                CachingEnabled = true,
                CacheValidity = new TimeSpan(5, 0, 0, 0)
            };
        }
    }
}
