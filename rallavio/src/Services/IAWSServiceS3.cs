/*
 * Contract for uploading media to S3 under an event id and key, from either a MediaFile or a file
 * path, with success returned as a bool, plus helpers that read a file's length and MIME type.
 */
using rallavio.camera.services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace rallavio.Services
{
    public interface IAWSServiceS3
    {
        #nullable enable
        /// <summary>
        /// Both callbacks are optional, and the error callback's string may be null.
        /// </summary>
        Task<bool> UploadObject(int eventid, MediaFile IMediaFile, string key, Action<float, string>? progressAction = null, Action<Exception, string?>? errorAction = null);
        /// <summary>
        /// Only this overload takes a delete flag, which defaults to false.
        /// </summary>
        Task<bool> UploadObject(int eventid, string absoluteFilePath, string key, Action<float, string>? progressAction = null, Action<Exception, string?>? errorAction = null, bool delete = false);

        long GetLengthFromFile(string filePath);
        string GetMimeFromFile(string filePath);
        string GetMimeFromStream(Stream stream);
        #nullable disable
    }
}
