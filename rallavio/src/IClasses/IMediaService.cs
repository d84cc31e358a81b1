/*
 * Contract for platform media work: resizing an image from a stream or a path into bytes, opening
 * or locating files, and building a thumbnail from a url.
 */
using System.IO;

namespace rallavio.IClasses
{
    public interface IMediaService
    {
        byte[] ResizeImage(Stream file, int width, int height );
        #nullable enable
        /// <summary>
        /// Unlike the stream overload, this one allows a null path.
        /// </summary>
        byte[] ResizeImage(string? path, int width, int height);
        #nullable disable
        bool OpenFile(string absolutePath);
        string DownloadPath(string filename);

        public byte[] GenerateThumbImage(string url, long usecond);
    }
}
