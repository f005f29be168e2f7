/*
 * Downloads restored files from the server to a local path and lists a mobile device's backed-up
 * elements. The encrypted download gets a key and IV from BackupRESTService, streams the encrypted
 * content through a decrypting stream into the file, and returns -2 on failure. The plain download
 * reads through the inherited GetStream using the instance Headers, and returns -1 on failure.
 * Both write in 256 KB chunks, through a throttle when a global download limit is set. Both report
 * each chunk size to the callback and stop when the shared static token that CancelRestoring trips
 * is set. The listing methods reset Headers, post to a list route and return an empty list on any
 * problem.
 */
using Org.BouncyCastle.Crypto.IO;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class RestoreRestService : RestService
    {
        /// <summary>
        /// Static, so every instance shares one source. Each download replaces it, and
        /// CancelRestoring cancels whichever download started last from any instance. A cancel
        /// issued before a download starts is lost when that download creates its new source.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public RestoreRestService(string server) : base(server)
        {
        }


        /// <summary>
        /// Use this method for downloading restored files
        /// </summary>
        public long DownloadMobileEncryptedFile(RestoreObject restoreObject, string restorePath, Action<long> callback)
        {
            try
            {
                if (!string.IsNullOrEmpty(restoreObject.EncryptionPasword))
                {
                    // A fresh source for each call, so a cancel aimed at an earlier download does
                    // not stop this one.
                    cancellationTokenSource = new CancellationTokenSource();
                    CancellationToken ct = cancellationTokenSource.Token;

                    KeyAndIV keyAndIV = null;
                    // The key and IV come from the backup service on the same server, looked up by
                    // file, password and device. That service is disposed before the download
                    // starts. If no key object comes back, using it below throws, and the catch
                    // returns -2.
                    using (var backupRestService = new BackupRESTService(Server))
                    {
                        keyAndIV = backupRestService.GetRestorKey(restoreObject.FileGuid,
                            restoreObject.EncryptionPasword, restoreObject.DeviceGuid);
                    }

                    Dictionary<string, string> headers;
                    // Uses its own HttpClientRestHelper sharing this service's CookieContainer.
                    // The headers travel with this request, and the instance Headers are left as
                    // they were.
                    var client = new HttpClientRestHelper(Server, CookieContainer);

                    headers = HttpClientRestHelper.GetRestoreObjectHeaders(restoreObject, TallatixOperation.RESTORE_SELECTED);
                    var fullLength = restoreObject.Size;
                    var urlBuilder = new UrlBuilder(restoreObject.Url);
                    // Asks for the encrypted form of the content, which the CipherStream below
                    // decrypts as it writes to the file.
                    urlBuilder.AddParam(QueryStringKey.encryptedContent, "true");

                    using (Stream stream = client.GetStream(urlBuilder.Build(), fullLength, headers))
                    {
                        if (stream != null)
                        {
                            const int bufferSize = 262144; // 256 KB
                            int length;
                            var buffer = new byte[bufferSize];

                            // FileMode.Create truncates any existing file at restorePath before
                            // writing begins.
                            using (var fileStream = new FileStream(restorePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                            {
                                using (CipherStream decryptStream = CryptographyHelper.GetDecryptStream(fileStream, keyAndIV.Key, keyAndIV.IV))
                                {
                                    Stream targetStream = decryptStream;

                                    // A positive global bytes-per-second limit makes the writes
                                    // pass through a ThrottledDownloadStream that wraps the
                                    // decryptor. With no limit, they go straight to the decryptor.
                                    if (GlobalService.GetMaximumDownloadBytesPerSecond() > 0)
                                        targetStream = new ThrottledDownloadStream(decryptStream);
                                    else
                                        targetStream = decryptStream;

                                    // Reads until the source returns 0. Cancellation is checked
                                    // only after a read, so the bytes of the read during which the
                                    // cancel happened are dropped rather than written.
                                    while ((length = stream.Read(buffer, 0, bufferSize)) > 0)
                                    {
                                        if (ct.IsCancellationRequested)
                                        {
                                            break;
                                        }

                                        if (length > 0)
                                        {
                                            targetStream.Write(buffer, 0, length);
                                            if (callback != null)
                                            {
                                                // The callback gets each chunk's size, not a running
                                                // total. For example, a 614400-byte file read in
                                                // full buffers gives 262144, 262144 and then 90112.
                                                callback(length);
                                            }
                                        }
                                    }
                                }
                            }

                            // Cancellation deletes the file and returns -2, as a failure does.
                            if (ct.IsCancellationRequested)
                            {
                                // This check runs after the decrypt and file streams have closed,
                                // so this method's own handle does not block the delete.
                                DeletePartiallyRestoredFile(restorePath);
                                return -2;
                            }

                            // Reports the size taken from restoreObject, which callers receive as
                            // the downloaded length.
                            return fullLength;
                        }
                        else
                        {
                            Log.Error("Restor Mobile File - can't connect to server {name}", restoreObject.FullName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception removes the partial file, including one from a missing key or from
                // the decrypt stream. The delete swallows its own errors, so logging still runs.
                DeletePartiallyRestoredFile(restorePath);

                Log.Error(ex, "Downloading file: {url} ", restoreObject.Url);
            }

            return -2;
        }

        /// <summary>
        /// Use this method for downloading restored files
        /// </summary>
        public long DownloadMobileFile(RestoreObject restoreObject, string restorePath, Action<long> callback)
        {
            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                CancellationToken ct = cancellationTokenSource.Token;

                // Headers are instance-wide, so they are cleared before the restore headers are
                // set and after every outcome.
                Headers.Clear();
                // Puts this object's restore headers into Headers before GetStream is called.
                SetRestoreObjectHeaders(restoreObject, TallatixOperation.RESTORE_SELECTED);
                var fullLength = restoreObject.Size;

                using (Stream stream = GetStream(restoreObject.Url))
                {
                    if (stream != null)
                    {
                        const int bufferSize = 262144; // 256 KB
                        int length;
                        var buffer = new byte[bufferSize];

                        // FileMode.Create overwrites an existing file at restorePath.
                        using (var fileStream = new FileStream(restorePath, FileMode.Create))
                        {
                            Stream targetStream = fileStream;
                            if (GlobalService.GetMaximumDownloadBytesPerSecond() > 0)
                                targetStream = new ThrottledDownloadStream(fileStream);

                            // Unlike the encrypted loop, this do-while also writes and reports the
                            // final zero-length read, so the callback's last call receives 0.
                            do
                            {
                                // Checked before each read, so nothing more is read once
                                // cancellation is set.
                                if (ct.IsCancellationRequested)
                                {
                                    break;
                                }

                                length = stream.Read(buffer, 0, bufferSize);
                                targetStream.Write(buffer, 0, length);

                                if (callback != null)
                                {
                                    callback(length);
                                }
                            } while (length > 0);
                        }

                        // Cancelled downloads are deleted and report -1, like a failure.
                        if (ct.IsCancellationRequested)
                        {
                            DeletePartiallyRestoredFile(restorePath);
                            Headers.Clear();
                            return -1;
                        }

                        Headers.Clear();
                        return fullLength;
                    }
                    else
                    {
                        Log.Error("Restore Mobile File - can't connect to server {name}", restoreObject.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                DeletePartiallyRestoredFile(restorePath);
                Log.Error(ex, "Downloading file: {url}", restoreObject.Url);
            }

            // Reached after a null stream or an exception, so Headers are cleared on the failure
            // paths too.
            Headers.Clear();
            return -1;
        }

        /// <summary>
        /// Cancels the shared static source, which stops the most recently started download on any
        /// instance.
        /// </summary>
        public void CancelRestoring()
        {
            cancellationTokenSource.Cancel();
        }

        #region list

        /// <summary>
        /// Posts a ListDataRequest to list/all for every file of the device, including
        /// subdirectories, at pointInTime, with Limit and Offset 0. It returns the elements, or an
        /// empty list when the response is null, the code is not OK, Content or Elements is null,
        /// or an exception is logged.
        /// </summary>
        public List<Element> ListAllMobileDir(string deviceGuid, DateTime pointInTime)
        {
            var results = new List<Element>();
            try
            {
                var stamp = DateTimeHelper.DateTimeToUnixTimeStamp(pointInTime);
                var request = new ListDataRequest
                {
                    DeviceGuid = deviceGuid,
                    Limit = 0,
                    Offset = 0,
                    FileType = ElementType.FILE,
                    IncludeSubDirs = true,
                    PointInTime = stamp,
                    SessionId = DateTime.Now.ToString("yyyyMMddHHmmssfff")
                };
                
                // Headers are cleared first so that values from an earlier request on this
                // instance are not sent. The session header repeats the request's SessionId, a
                // local time string in millisecond resolution, so two calls in the same
                // millisecond share it.
                Headers.Clear();
                SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, request.SessionId);
                SetHeadersKey(HttpHeaderKey.TALLATIX_TOTAL_LENGTH, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_LENGTH, "0");
                // Progress and length headers are sent as zero, and the operation is marked
                // DEVICE_MIGRATION.
                SetHeadersKey(HttpHeaderKey.TALLATIX_PROGRESS, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_PROGRESS_SIZE, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.DEVICE_MIGRATION.ToString());
                var urlBuilder = new UrlBuilder("list/all");
                
                RestResponseObject<ListResult<Element>> response
                    = Post<ListDataRequest, ListResult<Element>>(urlBuilder.Build(), request);

                if (response != null)
                {
                    if (response.ErrorCode == KodoErrorCodes.OK)
                    {
                        if (response.Content != null)
                        {
                            if (response.Content.Elements != null)
                            {
                                results = response.Content.Elements;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"ListAllMobileDir:");
            }

            return results;
        }

        /// <summary>
        /// Unlike list/all, the path and point in time travel in the URL. The path is appended
        /// directly after list/dir, so /DCIM gives list/dir/DCIM. includesubdirs is added only when
        /// it is true, and pointintime is always added as a Unix timestamp.
        /// </summary>
        public List<Element> ListMobileDir(string deviceGuid, string path, DateTime pointInTime,
            bool includeSubdirs = false)
        {
            var results = new List<Element>();
            try
            {
                var request = new ListData
                {
                    DeviceGuid = deviceGuid,
                    Limit = 0,
                    Offset = 0,
                };
                Headers.Clear();
                // A fresh timestamp is used as the session id. The request body carries no session
                // id here.
                SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                SetHeadersKey(HttpHeaderKey.TALLATIX_TOTAL_LENGTH, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_LENGTH, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_PROGRESS, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_PROGRESS_SIZE, "0");
                SetHeadersKey(HttpHeaderKey.TALLATIX_OPERATION, TallatixOperation.DEVICE_MIGRATION.ToString());
                var urlBuilder = new UrlBuilder(string.Format("list/dir{0}", path));
                if (includeSubdirs)
                {
                    urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
                }
                urlBuilder.AddParam(QueryStringKey.pointintime, DateTimeHelper.DateTimeToUnixTimeStamp(pointInTime).ToString());
                RestResponseObject<ListResult<Element>> response = Post<ListData, ListResult<Element>>(urlBuilder.Build(), request);
                if (response != null)
                {
                    if (response.ErrorCode == KodoErrorCodes.OK)
                    {
                        if (response.Content != null)
                        {
                            if (response.Content.Elements != null)
                            {
                                results = response.Content.Elements;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"ListMobileDir:");
            }

            return results;
        }

        /// <summary>
        /// Lists the versions of one file at list/file followed by the path. Only the session
        /// header is set, so no operation or progress headers are sent, and no point in time is
        /// given.
        /// </summary>
        public List<Element> ListMobileVersion(string deviceGuid, string path)
        {
            var results = new List<Element>();
            try
            {
                var request = new ListData
                {
                    DeviceGuid = deviceGuid,
                    Limit = 0,
                    Offset = 0
                };
                Headers.Clear();
                SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                var urlBuilder = new UrlBuilder(string.Format("list/file{0}", path));
                RestResponseObject<ListResult<Element>> response = Post<ListData, ListResult<Element>>(urlBuilder.Build(), request);
                if (response != null)
                {
                    if (response.ErrorCode == KodoErrorCodes.OK)
                    {
                        if (response.Content != null)
                        {
                            if (response.Content.Elements != null)
                            {
                                results = response.Content.Elements;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"ListMobileVersion:");
            }

            return results;
        }

        #endregion

        /// <summary>
        /// Removes the file if it exists and ignores any error, so cleanup never replaces the
        /// outcome the caller already chose.
        /// </summary>
        private void DeletePartiallyRestoredFile(string restorePath)
        {
            try
            {
                if (File.Exists(restorePath))
                {
                    File.Delete(restorePath);
                }
            }
            catch
            {
            }
        }
    }
}
