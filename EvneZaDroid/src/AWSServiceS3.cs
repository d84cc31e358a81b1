/*
 * Uploads media files through an upload URL granted by the server, and identifies file types from
 * their leading bytes. The instance UploadObject overloads copy media into a temporary file, ask
 * the session service for an upload URL and content type, and then start BackgroundIntentService
 * with an intent. That service calls the static UploadFile, which sends the bytes with an HTTP PUT
 * and reports through the progress and error callbacks. Exceptions from the progress callback go
 * to the error callback, and exceptions from the error callback are swallowed. WithTimeout bounds
 * the request and response waits inside UploadFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using rallavio.Helpers;
using Java.Security;

using rallavio.camera.services;
using rallavio.data.service;
using rallavio.Services;
using rallavio.Util;
using Xamarin.Forms;
using Task = System.Threading.Tasks.Task;
using rallavio.IClasses;

namespace EvneZa.Droid
{
    public class AWSServiceS3 : IAWSServiceS3
    {
        /// <summary>
        /// Uses ResizeSource when it is set, falls back to Source, and returns false without doing
        /// anything when both are null. The chosen stream is copied to a GUID-named file under
        /// LocalApplicationData, and the path overload is told to delete that file after the
        /// background upload. When permission is refused, that overload returns false and the
        /// temporary file is deleted here instead.
        /// </summary>
        public async Task<bool> UploadObject(int eventid, MediaFile mediaFile, string key, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            if (mediaFile.ResizeSource != null)
            {
                var uploadKey = key;
                var deleteFileAfterUpload = true;

                //Save to temp file to allow byte[] to release resources
                string path = Path.Combine(folder, Guid.NewGuid().ToString());
                using (var fs = new FileStream(path, FileMode.OpenOrCreate))
                {
                    // CopyTo copies from the stream's current position, and nothing here rewinds
                    // the stream first.
                    mediaFile.ResizeSource.CopyTo(fs);
                }
                if (await UploadObject(eventid, path, uploadKey, progressAction, errorAction, deleteFileAfterUpload)) return true;
                File.Delete(path);
                return false;
            }
            else if (mediaFile.Source != null)
            {
                //Save to temp file to allow byte[] to release resources
                string path = Path.Combine(folder, Guid.NewGuid().ToString());
                using (var fs = new FileStream(path, FileMode.OpenOrCreate))
                {
                    mediaFile.Source.CopyTo(fs);
                }
                if (await UploadObject(eventid, path, key, progressAction, errorAction, true)) return true;
                File.Delete(path);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as the upload service has been started, not when the file has
        /// reached the server; the transfer's outcome arrives later through the service's callbacks
        /// and messages. An exception from the permission request, an empty URL and an empty
        /// content type each go to errorAction and give false.
        /// </summary>
        public async Task<bool> UploadObject(int eventid, string absoluteFilePath, string key, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null, bool delete = false)
        {
            var response = default(Tuple<string, string>);
            try
            {
                var service = AppSessionUtil.getEvnezaService();
                response = await service.Permission2UploadFile(eventid, key, absoluteFilePath);
            }
            catch (Exception ex)
            {
                InvokeError(ex, key, errorAction);
                return false;
            }

            // Item2 of the server reply is used as the upload URL and Item1 as the content type,
            // and both must be non-empty before the service is started.
            if (String.IsNullOrEmpty(response?.Item2))
            {
                InvokeError(new WebException("Upload of the file was denied by the server!"), key, errorAction);
                return false;
            }

            if (String.IsNullOrEmpty(response?.Item1))
            {
                InvokeError(new WebException("MimeType of file could not be determined!"), key, errorAction);
                return false;
            }

            // These extra names must match the ones read in
            // BackgroundIntentService.OnStartCommand; delete tells the service to remove the file
            // once the transfer ends.
            var intent = new Android.Content.Intent(Forms.Context, typeof(BackgroundIntentService));
            intent.PutExtra("file_to_upload", absoluteFilePath);
            intent.PutExtra("url", response?.Item2);
            intent.PutExtra("contentType", response?.Item1);
            intent.PutExtra("key", key);
            intent.PutExtra("delete", delete);
            Forms.Context.StartService(intent);

            return true;
        }

        /// <summary>
        /// Exceptions thrown by the progress callback are passed to the error callback, so a
        /// failing progress handler does not stop the chunk loop in UploadFile.
        /// </summary>
        protected static void InvokeProgress(float progress, string key, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null)
        {
            try
            {
                progressAction?.Invoke(progress, key);
            }
            catch (Exception ex)
            {
                InvokeError(ex, key, errorAction);
            }
        }

        /// <summary>
        /// Any exception from the error callback is discarded, so callers can use this inside catch
        /// blocks without a second exception escaping.
        /// </summary>
        protected static void InvokeError(Exception ex, string key, Action<Exception, string> errorAction = null)
        {
            try
            {
                errorAction?.Invoke(ex, key);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on a thread-pool task and gives true only when the server answers with a status
        /// below 300. The request is a PUT with ContentLength set to stream.Length and write
        /// buffering turned off, so the body goes out as it is written; the stream must therefore
        /// support Length and Position. Every failure, including cancellation and timeouts, goes to
        /// errorAction, and the task returns false instead of faulting.
        /// </summary>
        public static Task<bool> UploadFile(Stream stream, string url, string contentType, string key, CancellationToken ct, Action<float, string> progressAction = null, Action<Exception, string> errorAction = null)
        {
            return Task.Run(async () =>
            {
                Stream uploadStream = null;
                WebResponse webResponse = null;
                try
                {
                    var httpRequest = WebRequest.Create(url) as HttpWebRequest;
                    httpRequest.Method = "PUT";
                    httpRequest.AllowWriteStreamBuffering = false;
                    httpRequest.ContentType = contentType;
                    httpRequest.ContentLength = stream.Length;

                    // Each network wait is capped at 30 seconds through WithTimeout, which throws
                    // a WebException with Timeout status when the limit is passed.
                    uploadStream = await httpRequest.GetRequestStreamAsync().WithTimeout(TimeSpan.FromSeconds(30));

                    if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

                    byte[] buffer = new byte[4096];
                    int bytesRead = 0;
                    // Sends 4096-byte chunks and checks the token before each write. Progress is
                    // Position divided by Length after each chunk; for a 10000-byte stream the
                    // reports are about 0.41, 0.82 and 1.0.
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
                        uploadStream.Write(buffer, 0, bytesRead);
                        InvokeProgress((float)((1f * stream.Position) / (1f * stream.Length)), key, progressAction, errorAction);
                    }
                    // The response is awaited only after the whole body has been written; on
                    // success a final progress of 1 is reported even if the loop already reached
                    // it.
                    webResponse = await httpRequest.GetResponseAsync().WithTimeout(TimeSpan.FromSeconds(30));
                    var response = webResponse as HttpWebResponse;
                    if (response != null && (int)response.StatusCode < 300)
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
                    // Closing in finally releases the request stream and the response after
                    // success, failure and cancellation alike.
                    uploadStream?.Close();
                    webResponse?.Close();
                }
                return false;
            });
        }

        /// <summary>
        /// Returns 0 for a missing file, so a missing file and an empty one give the same result.
        /// </summary>
        public long GetLengthFromFile(string filePath)
        {
            if (!File.Exists(filePath)) return 0;
            var info = new FileInfo(filePath);
            return info.Length;
        }

        /// <summary>
        /// Returns null for a missing file; the file is open only while its signature is checked.
        /// </summary>
        public string GetMimeFromFile(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            string mimeType = null;

            using (var fileStream = File.OpenRead(filePath))
            {
                mimeType = this.GetMimeFromStream(fileStream);
            }

            return mimeType;
        }

        /// <summary>
        /// Reads at most the first 256 bytes into a zero-filled buffer, then rewinds the stream to
        /// position 0 so the caller can read it again from the start. For a 100-byte stream, buffer
        /// bytes 100 to 255 stay zero and still take part in the comparison.
        /// </summary>
        public string GetMimeFromStream(Stream stream)
        {
            if (stream == null) return null;

            byte[] buffer = new byte[256];
            if (stream.Length >= 256)
                stream.Read(buffer, 0, 256);
            else
                stream.Read(buffer, 0, (int)stream.Length);

            stream.Position = 0;
            return GetMimeFromStream(buffer);
        }

        /// <summary>
        /// Compares the buffer with a table of leading-byte signatures and returns the short type
        /// name of the first one that matches in full, or null. The table is rebuilt on every call,
        /// so the StillSelect flags always start out set.
        /// </summary>
        public string GetMimeFromStream(byte[] buffer)
        {
            // Any exception inside, for example from a null buffer, is swallowed and the method
            // returns null.
            try
            {

                var fileTypes = new List<FileTypeHeader>();

                fileTypes.Add(new FileTypeHeader("avi", true, new byte[] { 0x52, 0x49, 0x46, 0x46, 0xCC, 0xCC, 0xCC, 0xCC, 0x41, 0x56, 0x49, 0x20, 0x4C, 0x49, 0x53, 0x54 }));
                fileTypes.Add(new FileTypeHeader("mov", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x71, 0x74, 0x20, 0x20 }));
                fileTypes.Add(new FileTypeHeader("mov", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x6D, 0x6F, 0x6F, 0x76 }));
                fileTypes.Add(new FileTypeHeader("mpeg", true, new byte[] { 0x00, 0x00, 0x01, 0xBA }));
                fileTypes.Add(new FileTypeHeader("mp4", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x4D, 0x53, 0x4E, 0x56 }));
                fileTypes.Add(new FileTypeHeader("mp4", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D }));
                fileTypes.Add(new FileTypeHeader("mp4", true, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0x66, 0x74, 0x79, 0x70, 0x6D, 0x70, 0x34, 0x32 }));
                fileTypes.Add(new FileTypeHeader("jpeg", true, new byte[] { 0xFF, 0xD8 }));
                fileTypes.Add(new FileTypeHeader("png", true, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
                fileTypes.Add(new FileTypeHeader("gif", true, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }));
                fileTypes.Add(new FileTypeHeader("gif", true, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }));
                fileTypes.Add(new FileTypeHeader("mkv", true, new byte[] { 0x1a, 0x45, 0xdf, 0xa3 }));



                // Walks byte positions in order and, at each position, the signatures in list
                // order. A signature drops out at its first differing byte unless the table byte
                // there is 0xCC, which acts as a wildcard. A signature still selected at its last
                // byte returns at once, so a still-matching shorter signature beats a longer one,
                // and equal lengths go to the earlier entry. If the buffer is shorter than every
                // remaining signature, the loop ends and null is returned.
                for (int i = 0; i < buffer.Length; i++)
                {
                    foreach (var fileSign in fileTypes)
                    {
                        if (fileSign.StillSelect)
                        {
                            if (fileSign.Header[i] != buffer[i])
                            {
                                if (fileSign.Header[i] != 0xCC)
                                {
                                    fileSign.StillSelect = false;
                                }
                            }
                            /**
							 * check if still selected and compared header length reached
							 * --> if true return result
							 */
                            if (fileSign.StillSelect && i + 1 == fileSign.Header.Length) return fileSign.TypeName;
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
    }

    public static class AsyncExtensions
    {
        /// <summary>
        /// Blocks a thread-pool thread for up to timeout while waiting on task, then throws a
        /// WebException with Timeout status; the awaited task is not cancelled and keeps running.
        /// If task faults, waiting on it rethrows its exception wrapped in an AggregateException.
        /// </summary>
        public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            return Task.Factory.StartNew(() =>
            {
                var timeoutReachedFirst = !task.Wait((int)timeout.TotalMilliseconds);
                if (timeoutReachedFirst)
                    throw new WebException("The operation has timed out", WebExceptionStatus.Timeout);
                return task.Result;
            });
        }
    }
}
