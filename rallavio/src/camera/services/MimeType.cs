/*
 * Classifies media as Photo, Video or Unknown. The default value is Photo, not Unknown.
 */
using FFImageLoading.Helpers;

namespace rallavio.camera.services
{
    public enum MimeType
    {
		Photo,
		Video,
		Unknown
	}

}
