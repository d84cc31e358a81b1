/*
 * Uploads event media and detects file types. UploadObject copies a MediaFile's stream into a
 * temporary file and gets an upload URL and content type from the event service. It then passes
 * the file path, URL, content type, key and delete flag in an intent to BackgroundIntentService.
 * UploadFile is the static worker that PUTs a stream to such a URL, reporting progress and errors
 * through optional callbacks that are shielded from each other's exceptions. The remaining methods
 * read a file's size and sniff its type from its first 256 bytes, and AsyncExtensions supplies the
 * timeout wrapper UploadFile uses for both network waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using rallavio.camera.services;
using rallavio.Helpers;
using rallavio.Util;

using Android.Content;
using EvneZa.Droid;

namespace rallavio.Services
{
    public class AWSServiceS3 : IAWSServiceS3
    {
        /// <summary>
        /// Prefers ResizeSource over Source, so a resized copy wins when both exist, and returns
        /// false without calling errorAction when neither is set. The chosen stream is copied into
        /// a new GUID-named file under local application data, and that path goes to the path-based
        /// overload with delete set to true. The temporary file is removed here only when that
        /// overload reports failure; on success it is left on disk for the background service.
        /// </summary>
        public async Task<bool> UploadObject(int eventid, MediaFile mediaFile, string key, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null)
        {
            if (mediaFile.ResizeSource != null)
            {
                var key2 = key;
                var r = true;
                var tempFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Guid.NewGuid().ToString());

                using (var fileStream = new FileStream(tempFile, FileMode.OpenOrCreate))
                {
                    mediaFile.ResizeSource.CopyTo(fileStream);
                }

                if (r) r = await UploadObject(eventid, tempFile, key2, progressAction, errorAction, true);
                // A false result means no service was started with this path.
                if (!r) File.Delete(tempFile);

                return r;
            }
            else if (mediaFile.Source != null)
            {
                var tempFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Guid.NewGuid().ToString());

                using (var fileStream = new FileStream(tempFile, FileMode.OpenOrCreate))
                {
                    // Reading Source throws ObjectDisposedException once the media file is
                    // disposed, and each read calls its stream getter again, so the null check
                    // above and this copy each get their own call.
                    mediaFile.Source.CopyTo(fileStream);
                }

                if (await UploadObject(eventid, tempFile, key, progressAction, errorAction, true)) return true;
                File.Delete(tempFile);
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as the background service is started, not when the transfer ends.
        /// The permission call's pair is read as Item1 = content type and Item2 = upload URL,
        /// matching the intent extras below. An exception from that call, a missing URL or a
        /// missing content type is each reported once through errorAction and yields false.
        /// </summary>
        public async Task<bool> UploadObject(int eventid, string absoluteFilePath, string key, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null, bool delete = false)
        {
            var tuple = new Tuple<string, string>(null, null);
            try
            {
                tuple = await AppSessionUtil.getEvnezaService().Permission2UploadFile(eventid, key, absoluteFilePath);
            }
            catch (Exception ex)
            {
                InvokeError(ex, key, errorAction);
                return false;
            }

            // The URL is checked before the content type, so a denied request reports the denial
            // even when the type is also missing.
            if (string.IsNullOrEmpty(tuple?.Item2))
            {
                InvokeError(new WebException("Upload of the file was denied by the server!"), key, errorAction);
                return false;
            }
            else if (string.IsNullOrEmpty(tuple?.Item1))
            {
                InvokeError(new WebException("MimeType of file could not be determined!"), key, errorAction);
                return false;
            }

            var main = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            var intent3 = new Intent(main, typeof(BackgroundIntentService));
            intent3.PutExtra("file_to_upload", absoluteFilePath);
            intent3.PutExtra("url", tuple.Item2);
            intent3.PutExtra("contentType", tuple.Item1);
            intent3.PutExtra("key", key);
            // The MediaFile overload passes true here because its path is a temporary copy it
            // created.
            intent3.PutExtra("delete", delete);

            main.StartService(intent3);

            return true;
        }

        /// <summary>
        /// Routes any exception thrown by the progress callback to errorAction, so a throwing
        /// progress handler cannot break out of UploadFile's write loop.
        /// </summary>
        protected static void InvokeProgress(float progress, string key, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null)
        {
            try
            {
                if (progressAction != null)
                {
                    progressAction(progress, key);
                }
            }
            catch (Exception ex)
            {
                InvokeError(ex, key, errorAction);
            }
        }

        /// <summary>
        /// Swallows whatever the error callback throws; since every failure path in this class ends
        /// here, callback exceptions do not escape an upload.
        /// </summary>
        protected static void InvokeError(Exception ex, string key, Action<Exception, string> errorAction = null)
        {
            try
            {
                if (errorAction != null)
                {
                    errorAction(ex, key);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves to true only for an HTTP status below 300. Timeout, cancellation, network
        /// errors and other statuses each go to errorAction once and resolve to false instead of
        /// throwing. The stream must support Length, which becomes ContentLength, and is read from
        /// its current position to the end. It is not closed here, and each network wait is bounded
        /// to 30 seconds.
        /// </summary>
        public static Task<bool> UploadFile(Stream stream, String url, string contentType, string key, CancellationToken ct, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null)
        {
            return Task.Run(async () =>
            {
                Stream uploadStream = null;
                try
                {
                    var httpRequest = WebRequest.Create(url) as HttpWebRequest;
                    httpRequest.Method = WebRequestMethods.Http.Put;
                    // With buffering off and a fixed ContentLength, the body is streamed as
                    // written rather than held in memory, and the bytes written must match the
                    // declared length.
                    httpRequest.AllowWriteStreamBuffering = false;
                    httpRequest.ContentType = contentType;
                    httpRequest.ContentLength = stream.Length;

                    uploadStream = await httpRequest.GetRequestStreamAsync().WithTimeout(TimeSpan.FromSeconds(30));

                    // Cancellation is checked once before writing and again before each 4096-byte
                    // chunk; the OperationCanceledException lands in the catch below and becomes a
                    // false result.
                    ct.ThrowIfCancellationRequested();

                    byte[] buffer = new byte[4096];
                    int bytesRead = 0;
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        uploadStream.Write(buffer, 0, bytesRead);
                        // Progress is the fraction of the stream consumed. A 10,000-byte stream
                        // reports 0.4096 after the first chunk, 0.8192 after the second and 1
                        // after the last 1,808 bytes.
                        InvokeProgress((float)stream.Position * 1f / (float)(stream.Length * 1f), key, progressAction, errorAction);
                    }

                    using var response = await httpRequest.GetResponseAsync().WithTimeout(TimeSpan.FromSeconds(30)) as HttpWebResponse;
                    // HttpStatusCode.MultipleChoices is 300, so any 1xx or 2xx status counts as
                    // success and sends a final progress of 1.
                    if (response != null && response.StatusCode < HttpStatusCode.MultipleChoices)
                    {
                        InvokeProgress(1f, key, progressAction, errorAction);
                        return true;
                    }
                    else
                    {
                        InvokeError(new WebException(response?.StatusDescription), key, errorAction);
                    }
                }
                catch (Exception ex)
                {
                    InvokeError(ex, key, errorAction);
                }
                finally
                {
                    // Only the request stream is closed here; the source stream stays with the
                    // caller, and the response is disposed by its using declaration.
                    uploadStream?.Close();
                }

                return false;
            });
        }

        #region UploadFromResources

        // GetLength
        public long GetLengthFromFile(string filePath)
        {
            // A missing file and an empty file both report 0.
            if (!File.Exists(filePath))
            {
                return 0;
            }

            FileInfo info = new FileInfo(filePath);
            return info.Length;
        }
        // Get MimeType -------------------------
        public string GetMimeFromFile(string filePath)
        {
            // A missing file returns null, the same value as an unrecognised header; the file is
            // closed again after sniffing.
            if (!File.Exists(filePath))
            {
                return null;
            }

            string _MimeType;
            using (var fs = File.OpenRead(filePath))
            {
                _MimeType = GetMimeFromStream(fs);
            }

            return _MimeType;
        }

        // Get MineType From Stream
        public string GetMimeFromStream(Stream stream)
        {
            // Reads at most 256 bytes with one Read from the current position; for a shorter
            // stream the rest of the buffer stays zero. The stream must be seekable, because
            // Length is read and Position is set back to 0 afterwards, which also rewinds a stream
            // that did not start at 0.
            if (stream == null)
                return null;

            var buffer = new byte[256];

            if (stream.Length >= 256)
            {
                stream.Read(buffer, 0, 256);
            }
            else
            {
                stream.Read(buffer, 0, (int)stream.Length);
            }

            stream.Position = 0; // Need to reset the position to 0 so the stream can be read again.
            return GetMimeFromStream(buffer);
        }

        // Cant use File extension to indicate file real type !!!!
        // Should check first 256 bytes
        // Read More:https://en.wikipedia.org/wiki/List_of_file_signatures
        // ff d8 start offset +0 
        // ff d9 end
        // GIF87a
        // GIF89a
        // https://zh.wikipedia.org/wiki/JPEG
        public string GetMimeFromStream(byte[] buffer)
        {
            // A null buffer or any other exception during matching yields null, the same as no
            // match.
            try
            {
                // A fresh list is built on each call because matching clears StillSelect on these
                // objects, and reused objects would carry those eliminations into the next call.
                var cases = new List<FileTypeHeader>();

                // Add all cases
                cases.Add(new FileTypeHeader("avi", true, new byte[] { 0x52, 0x49, 0x46, 0x46, 0xCC, 0xCC, 0xCC, 0xCC, 0x41, 0x56, 0x49, 0x20, 0x4C, 0x49, 0x53, 0x54 }));
                cases.Add(new FileTypeHeader("mov", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x71, 0x74, 0x20, 0x20 }));
                cases.Add(new FileTypeHeader("mov", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x6D, 0x6F, 0x6F, 0x76 }));
                cases.Add(new FileTypeHeader("mpeg", true, new byte[] { 0x00, 0x00, 0x01, 0xBA }));
                cases.Add(new FileTypeHeader("mp4", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x4D, 0x53, 0x4E, 0x56 }));
                cases.Add(new FileTypeHeader("mp4", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D }));
                cases.Add(new FileTypeHeader("mp4", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x6D, 0x70, 0x34, 0x32 }));
                cases.Add(new FileTypeHeader("jpeg", true, new byte[] { 0xff, 0xd8 }));
                cases.Add(new FileTypeHeader("png", true, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
                cases.Add(new FileTypeHeader("gif", true, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }));
                cases.Add(new FileTypeHeader("gif", true, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }));
                cases.Add(new FileTypeHeader("mkv", true, new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }));

                // End Add

                for (int i = 0; i < buffer.Length; i++)
                {
                    foreach (var Case in cases)
                    {
                        if (Case.StillSelect)
                        {
                            if (Case.Header[i] != buffer[i] && Case.Header[i] != 0xCC)
                            {
                                Case.StillSelect = false;
                            }

                            // A candidate either returns or is eliminated at its last byte, so i
                            // never indexes past a header's end.
                            if (Case.StillSelect && i + 1 == Case.Header.Length)
                            {
                                return Case.TypeName;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
        #endregion
    }

    public static class AsyncExtensions
    {
        /// <summary>
        /// Blocks a worker thread for up to timeout while the task runs, then returns its result or
        /// throws a WebException with status Timeout. The wrapped task is not cancelled and keeps
        /// running after a timeout. If it faults, Wait rethrows its exception wrapped in an
        /// AggregateException.
        /// </summary>
        public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            return Task.Factory.StartNew(() =>
            {
                if (task.Wait((int)timeout.TotalMilliseconds))
                {
                    return task.Result;
                }

                throw new WebException("The operation has timed out", WebExceptionStatus.Timeout);
            });
        }
    }
}
