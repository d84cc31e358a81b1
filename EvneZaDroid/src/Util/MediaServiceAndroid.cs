/*
 * Provides Android media helpers. It downscales an image from a stream or file path, turns it
 * upright from its EXIF orientation and returns JPEG bytes. It can also open a file in an external
 * viewer chosen by extension, build a path in the public Downloads folder, and grab a video frame
 * as PNG bytes. Both resize overloads decode the bounds first, pick a sample size, decode the
 * pixels, then hand the bitmap and EXIF data to _Resize.
 */
using System;
using System.IO;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Widget;
using Java.IO;
using rallavio.IClasses;
using Environment = Android.OS.Environment;

namespace rallavio
{
    public class MediaService : IMediaService
    {
        /// <summary>
        /// Read on every access, so StartActivity and Toast use whichever activity is current at
        /// that moment.
        /// </summary>
        private static Context Context => Platform.CurrentActivity;

        public MediaService()
        {
        }

        /// <summary>
        /// The stream must be seekable. It is read three times (bounds, pixels, EXIF), with
        /// Position reset to 0 between reads.
        /// </summary>
        public byte[] ResizeImage(Stream stream, int width, int height)
        {
            BitmapFactory.Options options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true,
            };
            // With InJustDecodeBounds set, only OutWidth and OutHeight are filled, and no bitmap
            // is kept.
            BitmapFactory.DecodeStream(stream, null, options);
            var heightRatio = options.OutHeight;
            var widthRatio = options.OutWidth;
            var inSampleSize = 1;
            if (heightRatio > height || widthRatio > width)
            {
                // The smaller source side is divided by its target using integer division. For
                // 4000x3000 to 1000x1000, the width is larger, so 3000/1000 gives 3, and the
                // decoder rounds that down to a power of two, 2. For 2000x500 the result is 0,
                // which the decoder treats as 1.
                inSampleSize = widthRatio > heightRatio
                    ? heightRatio / height
                    : widthRatio / width;
            }
            options.InSampleSize = inSampleSize;
            options.InJustDecodeBounds = false;
            // The bounds pass has consumed the stream, so it is rewound before decoding the
            // pixels.
            stream.Position = 0;
            Bitmap resizedBitmap = BitmapFactory.DecodeStream(stream, null, options);
            // Rewound again so ExifInterface reads the metadata from the start.
            stream.Position = 0;

            ExifInterface exif = new ExifInterface(stream);
            return _Resize(exif, resizedBitmap);
        }

        /// <summary>
        /// Same sampling as the stream overload, but the file is reopened by path for each pass, so
        /// no rewinding is needed.
        /// </summary>
        public byte[] ResizeImage(string path, int width, int height)
        {
            BitmapFactory.Options options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true,
            };
            BitmapFactory.DecodeFile(path, options);
            var heightRatio = options.OutHeight;
            var widthRatio = options.OutWidth;
            var inSampleSize = 1;
            if (heightRatio > height || widthRatio > width)
            {
                inSampleSize = widthRatio > heightRatio
                    ? heightRatio / height
                    : widthRatio / width;
            }
            options.InSampleSize = inSampleSize;
            options.InJustDecodeBounds = false;
            Bitmap resizedBitmap = BitmapFactory.DecodeFile(path, options);
            ExifInterface exif = new ExifInterface(path);
            return _Resize(exif, resizedBitmap);
        }

        private byte[] _Resize(ExifInterface exif, Bitmap resizedBitmap)
        {
            Matrix matrix = new Matrix();
            // Orientation 1 (normal) is the fallback when the tag is missing. Values 6, 3 and 8
            // become clockwise rotations of 90, 180 and 270 degrees; any other value leaves the
            // image unrotated.
            int orientation = exif.GetAttributeInt("Orientation", 1);
            int angle = 0;
            switch (orientation)
            {
                case 6:
                    angle = 90;
                    break;
                case 3:
                    angle = 180;
                    break;
                case 8:
                    angle = 270;
                    break;
                default:
                    break;
            }
            if (angle != 0)
            {
                matrix.PreRotate(angle);
                // Builds a new rotated bitmap. For 90 or 270 degrees, its width and height are
                // swapped relative to the decoded one.
                resizedBitmap = Bitmap.CreateBitmap(resizedBitmap, 0, 0, resizedBitmap.Width, resizedBitmap.Height, matrix, false);
                matrix.Dispose();
                matrix = null;
            }
            using (MemoryStream keepStream = new MemoryStream())
            {
                // Quality 100 is the highest JPEG quality, so the size reduction comes only from
                // sampling.
                resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, keepStream);
                return keepStream.ToArray();
            }
        }

        public bool OpenFile(string absolutePath)
        {
            if (!System.IO.File.Exists(absolutePath))
            {
                return false;
            }
            var mimeType = "";

            Java.IO.File file = new Java.IO.File(absolutePath);
            var extension = System.IO.Path.GetExtension(absolutePath);
            switch (extension.ToLower())
            {
                case ".doc":
                case ".docx":
                    mimeType = "application/msword";
                    break;
                case ".pdf":
                    mimeType = "application/pdf";
                    break;
                case ".xls":
                case ".xlsx":
                    mimeType = "application/vnd.ms-excel";
                    break;
                case ".jpg":
                case ".jpeg":
                case ".png":
                    mimeType = "image/jpeg";
                    break;
                default:
                    mimeType = "*/*";
                    break;
            }


            try
            {
                Intent promptInstall = new Intent(Intent.ActionView)
                    .SetDataAndType(Android.Net.Uri.FromFile(file), mimeType);

                Context.StartActivity(promptInstall);
                return true;
            }
            catch (Exception)
            {
                // StartActivity throws when no installed activity handles the intent; the user
                // sees a toast, and false is returned.
                Toast.MakeText(Context, "No Application Available to View this document", ToastLength.Short).Show();
            }
            return false;
        }

        public string DownloadPath(string filename)
        {
            // Points into the shared public Downloads directory; the combined path need not exist
            // yet.
            Java.IO.File directory = Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDownloads);

            return System.IO.Path.Combine(directory.AbsolutePath, filename);
        }

        public byte[] GenerateThumbImage(string url, long usecond)
        {
            var retriever = new Android.Media.MediaMetadataRetriever();
            retriever.SetDataSource(url);
            // The time is in microseconds. A null frame (nothing retrievable) leads to a null
            // return.
            Bitmap bitmap = retriever.GetFrameAtTime(usecond);
            if (bitmap != null)
            {
                using (MemoryStream keepStream = new MemoryStream())
                {
                    // PNG is lossless, so the quality argument 0 does not reduce quality.
                    bitmap.Compress(Bitmap.CompressFormat.Png, 0, keepStream);
                    return keepStream.ToArray();
                }
            }
            return null;
        }
    }
}
