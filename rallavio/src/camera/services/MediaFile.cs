/*
 * Wraps a media item: its path, a factory producing its stream on demand, and an optional disposal
 * callback run at most once. Source and Path throw after disposal, while ImageSource loads from
 * MediaUrl or buffers the stream into memory for display. ResizeSource and the other settable
 * properties are plain state for other code; the S3 uploader reads ResizeSource before Source.
 */
using System;
using System.IO;

using Microsoft.Maui.Controls;

namespace rallavio.camera.services
{
    public sealed class MediaFile : IDisposable
    {
        /// <summary>
        /// Receives true from Dispose() and false when reached from the finalizer.
        /// </summary>
        private readonly Action<bool> _dispose;
        private readonly string _path;
        /// <summary>
        /// Called on each read of Source and each ImageSource access without a MediaUrl, so each
        /// read may yield a separate stream.
        /// </summary>
        private readonly Func<Stream> _streamGetter;

        private bool _isDisposed;

        public MediaFile(string path, Func<Stream> streamGetter, Action<bool> dispose = null)
        {
            _dispose = dispose;
            _streamGetter = streamGetter;
            _path = path;
        }

        ~MediaFile()
        {
            Dispose(false);
        }

        public ImageSource ImageSource
        {
            // MediaUrl takes priority. Otherwise each access pulls a stream from the factory and
            // copies it whole into a MemoryStream. This getter does not check for disposal.
            get
            {
                if (MediaUrl != null)
                {
                    return ImageSource.FromUri(new Uri(MediaUrl));
                }

                var stream = _streamGetter();

                //need to create a memorystream for the returned image, because can't
                //do anything about the Stream closing in the android app.
                MemoryStream ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;

                return ImageSource.FromStream(() => ms); // Note : to prevent stupid android app from closing stream
            }
        }

        public Stream Source
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }
                return _streamGetter();
            }
        }

        public MimeType MimeType { get; set; }

        /// <summary>
        /// Separate from the stream factory; set by other code and not disposed by this class.
        /// </summary>
        public Stream ResizeSource { get; set; }

        public String uid { get; set; }

        public String MediaUrl { get; set; }

        public String status { get; set; }

        public string Path
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }
                return _path;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag is set before the callback runs, so a second Dispose or a later finalizer
            // call returns here without calling it again.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            if (_dispose != null)
            {
                _dispose(disposing);
            }
        }
    }
}
