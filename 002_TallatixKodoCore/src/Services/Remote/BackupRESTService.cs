/*
 * Wraps the backup server's REST calls for one device: confirming, deleting, listing and searching
 * backed-up files under res/file and list/, changing device encryption settings, and fetching the
 * AES keys used for backup and restore. Every call goes through inherited RestService helpers on
 * one instance with one Headers collection. Several methods clear Headers first, and several list
 * and search calls then add a session header. ConfirmFile, ConfirmFileEncryption and DeleteFile
 * add to whatever is already set. Keys arrive base64-encoded and pass through DecryptAesKey, which
 * keeps a key only when the guid packed with it matches the device guid, checked by CompareGuid.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;

#endregion

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class BackupRESTService : RestService
    {
        public BackupRESTService(string server) : base(server)
        {
        }

        /// <summary>
        /// Sends the old and new password as a PUT to devices/{deviceGuid}/encryption-password and
        /// returns the raw response, after clearing headers so none left by an earlier call go
        /// along.
        /// </summary>
        public RestResponseObject<ErrorResponse> ChangeEncryptionPassword(string oldValue, string newValue, string deviceGuid)
        {
            Headers.Clear();
            var url = new UrlBuilder(string.Format("devices/{0}/encryption-password", deviceGuid));
            var req = new ChangeEncryptionPasswordRequest();
            req.oldPassword = oldValue;
            req.password = newValue;

            return this.PutWithErrorResponse(url.Build(), req);
        }

        /// <summary>
        /// Compares a guid string with raw bytes in textual order: dashes are removed, each pair of
        /// hex digits is parsed as one byte and matched against the byte at the same index. For
        /// "0A1B-2C" the text becomes "0A1B2C", so the first three bytes must be 0x0A, 0x1B and
        /// 0x2C. Extra trailing bytes are ignored, too few bytes means no match, and a non-hex pair
        /// makes Convert.ToByte throw.
        /// </summary>
        public bool CompareGuid(byte[] byteFormat, string guid)
        {
            guid = guid.Replace("-", "");

            if (byteFormat.Length < guid.Length / 2) return false;

            for (var i = 0; i < guid.Length / 2; i++)
            {
                var got = Convert.ToByte(guid.Substring(i * 2, 2), 16);
                if (byteFormat[i] != got)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// PUTs an empty body with noContent=true to res/file/{path} and returns the server's
        /// element, or null when the response or its elements are missing. Headers are not cleared,
        /// so any already set on this instance are sent too.
        /// </summary>
        public Element ConfirmFile(FileSystemChangeDto fileChanged)
        {
            // Windows separators become forward slashes before URL-encoding, so C:\dir\a.txt is
            // sent as the encoding of C:/dir/a.txt.
            var fileFullPath = fileChanged.FullName.Replace("\\", "/");
            var url = new UrlBuilder(string.Format("res/file/{0}", StringsUtils.RawUrlEncode(fileFullPath)));
            url.AddParam(QueryStringKey.noContent, "true");
            var restResponse =
                SendRequest<object, ElementResponse>(url.Build(), "", "PUT", HttpContentType.CONTENT_TYPE_OCTET_STREAM);
            if (restResponse != null && restResponse.Content != null && restResponse.Content.elements != null)
                return restResponse.Content.elements;
            return null;
        }

        /// <summary>
        /// Works like ConfirmFile, but first sets the file metadata headers with the IV as hex and
        /// the AUTO_BACKUP operation, and adds the key guid as the encKey parameter.
        /// </summary>
        public Element ConfirmFileEncryption(FileSystemChangeDto fileChanged, byte[] IV, string encryptionKeyGuid)
        {
            var strIV = CryptographyHelper.ByteArrayToHexString(IV);
            SetFileHeaders(fileChanged, strIV, TallatixOperation.AUTO_BACKUP);
            var fileFullPath = fileChanged.FullName.Replace("\\", "/");
            var url = new UrlBuilder(string.Format("res/file/{0}", StringsUtils.RawUrlEncode(fileFullPath)));
            url.AddParam(QueryStringKey.noContent, "true");
            url.AddParam(QueryStringKey.encKey, encryptionKeyGuid);
            var restResponse =
                SendRequest<object, ElementResponse>(url.Build(), "", "PUT", HttpContentType.CONTENT_TYPE_OCTET_STREAM);
            if (restResponse != null && restResponse.Content != null && restResponse.Content.elements != null)
                return restResponse.Content.elements;
            return null;
        }

        /// <summary>
        /// Removes every protected object of the device with a DELETE and returns the raw response
        /// for the caller to check.
        /// </summary>
        public RestResponseObject<ErrorResponse> DeleteAllBackup(string deviceGuid)
        {
            Headers.Clear();
            var url = new UrlBuilder(string.Format("devices/{0}/protected-objects", deviceGuid));
            return this.DeleteWithErrorResponse<ErrorResponse>(url.Build());
        }

        /// <summary>
        /// Deletes one file under res/file, sending zero length and the current time as the
        /// modification time.
        /// </summary>
        public bool DeleteFile(FileSystemChangeDto fileChanged)
        {
            // The session header is local time as a 17-digit stamp down to milliseconds.
            SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            SetHeadersKey(HttpHeaderKey.TALLATIX_LENGTH, "0");
            var modTime = DateTimeHelper.DateTimeToUnixTimeStamp(DateTime.Now);
            SetHeadersKey(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.ToString());
            var fileFullPath = fileChanged.FullName.Replace("\\", "/");
            var url = new UrlBuilder(string.Format("res/file/{0}", StringsUtils.RawUrlEncode(fileFullPath)));
            var restResponse = SendRequest<object, ErrorResponse>(url.Build(), "", "DELETE", HttpContentType.CONTENT_TYPE_OCTET_STREAM);
            if (restResponse == null)
            {
                return false;
            }
            // A file that is already gone counts as deleted: FileNotFound and
            // CannotFindRequestedResource are treated like OK. Any other code, or a null response,
            // gives false.
            if (restResponse.ErrorCode != KodoErrorCodes.OK
                && restResponse.ErrorCode != KodoErrorCodes.FileNotFound
                && restResponse.ErrorCode != KodoErrorCodes.CannotFindRequestedResource)
            {
                return false; // Error
            }
            // Success
            return true;
        }

        /// <summary>
        /// Lists the stored versions of one file by posting the device guid. The encoded path is
        /// appended straight after list/file with no separator added, so any leading separator must
        /// come from the path itself.
        /// </summary>
        public List<Element> GetBackupedFileVersions(string deviceGuid, string path)
        {
            Headers.Clear();
            path = StringsUtils.RawUrlEncode(path);
            var url = new UrlBuilder(string.Format("list/file{0}", path));
            var request = new ShareFilesData();
            request.limit = 0;
            request.offset = 0;
            request.deviceGuid = deviceGuid;
            SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            var readDetailsResponse = Post<ShareFilesData, ListResult<Element>>(url.Build(), request);

            if (readDetailsResponse != null && readDetailsResponse.Content != null &&
                readDetailsResponse.Content.Elements != null)
            {
                return readDetailsResponse.Content.Elements;
            }

            return new List<Element>();
        }

        /// <summary>
        /// Lists a GoSync namespace as it stood at pointInTime, sent as a Unix timestamp. The
        /// device guid also fills the workstation guid, and backslashes in path are left as they
        /// are.
        /// </summary>
        public List<Element> GetFilesfromNamespace(string deviceGuid, string Namespace, string path,
            DateTime pointInTime)
        {
            Headers.Clear();
            var url = new UrlBuilder(string.Format("list/gosync{0}", StringsUtils.RawUrlEncode(path)));
            url.AddParam(QueryStringKey.pointintime, DateTimeHelper.DateTimeToUnixTimeStamp(pointInTime).ToString());
            var request = new ShareFilesData();
            request.deviceGuid = deviceGuid;
            request.GoSyncWorkstationGuid = deviceGuid;
            request.Namespace = Namespace;
            request.limit = 0;
            request.offset = 0;

            SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            var readDetailsResponse = Post<ShareFilesData, ListResult<Element>>(url.Build(), request);

            if (readDetailsResponse != null && readDetailsResponse.Content != null &&
                readDetailsResponse.Content.Elements != null)
            {
                return readDetailsResponse.Content.Elements;
            }

            return new List<Element>();
        }

        /// <summary>
        /// Lists a backed-up directory at pointInTime and keeps only FILE elements, so directory
        /// entries are dropped even when includesubdirs is true.
        /// </summary>
        public List<Element> GetFilesList(string deviceGuid, string path, DateTime pointInTime, bool includesubdirs)
        {
            Headers.Clear();
            var request = new RestorRequest();
            request.deviceGuid = deviceGuid;
            request.offset = 0;
            request.limit = 0;
            var cleanPath = StringsUtils.RawUrlEncode(path.Replace("\\", "/"));
            SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            var url = new UrlBuilder(string.Format("list/dir/{0}", cleanPath));
            // bool.ToString gives True or False, so the value is lowercased for the query string.
            url.AddParam(QueryStringKey.includesubdirs, includesubdirs.ToString().ToLower());
            url.AddParam(QueryStringKey.pointintime, DateTimeHelper.DateTimeToUnixTimeStamp(pointInTime).ToString());
            var readDetailsResponse = Post<RestorRequest, ElementsListResponse>(url.Build(), request);

            var returnvalue = new List<Element>();
            if (readDetailsResponse != null && readDetailsResponse.Content != null &&
                readDetailsResponse.Content.elements != null)
            {
                returnvalue =
                    readDetailsResponse.Content.elements.Where(el => el.ElementType == ElementType.FILE).ToList();
            }

            return returnvalue;
        }

        public string GetPublicKey()
        {
            var resource = "session/public-key";
            var resp = GetPlain<StringResponse>(resource);

            return resp.Value;
        }

        /// <summary>
        /// Fetches the version's encryption details. The key goes through DecryptAesKey, and
        /// EHashCode is parsed from hex into the IV. A missing response or field leaves that member
        /// unset, and a key failing the device check stays null.
        /// </summary>
        public KeyAndIV GetRestorKey(string fileGuid, string password, string deviceGuid)
        {
            var result = new KeyAndIV();
            var resource = string.Format("protected-object-versions/{0}/encryption-details", fileGuid);
            var resp = GetPlain<EncryptionDetails>(resource);
            if (resp != null && !string.IsNullOrEmpty(resp.Key))
            {
                result.Key = DecryptAesKey(resp.Key, password, deviceGuid);
            }

            if (resp != null && !string.IsNullOrEmpty(resp.EHashCode))
            {
                result.IV = CryptographyHelper.StringToByteArray(resp.EHashCode);
            }

            return result;
        }

        /// <summary>
        /// Encrypts the password with the server's public key and posts it as an AUTO_BACKUP
        /// session request, then decrypts the returned key locally. Item1 is the 32-byte key, or
        /// null when there is no reply, no key or a guid mismatch. Item2 is the key guid, or null
        /// without a reply.
        /// </summary>
        public Tuple<byte[], string> GetSessionKeyAndEncryptedKeyGuid(string deviceGuid, string password)
        {
            byte[] key = null;
            var publicKey = GetPublicKey();
            var prKey = CryptographyHelper.EncryptPasword(publicKey, password);
            var sessionKeyRequest = new SessionKeyRequest();
            sessionKeyRequest.Operation = TallatixOperation.AUTO_BACKUP;
            sessionKeyRequest.PrivateKey = prKey;

            var keyResponse = PostBasic<SessionKeyRequest, KeyResponse>("session", sessionKeyRequest);
            if (keyResponse!=null && !string.IsNullOrEmpty(keyResponse.Key))
            {
                key = DecryptAesKey(keyResponse.Key, password, deviceGuid);
            }
            return new Tuple<byte[], string>(key, keyResponse != null ? keyResponse.EncryptionKeyGuid : null);
        }

        /// <summary>
        /// Returns an empty list when the response or its elements are missing.
        /// </summary>
        public List<string> ListGoSyncWorkstationNamespaces(string workstationGuid)
        {
            Headers.Clear();
            var url = new UrlBuilder(string.Format("list/gosyncworkstations/{0}", workstationGuid));
            var restResponse = Get<ListResult<string>>(url.Build());
            if (restResponse != null && restResponse.Content != null && restResponse.Content.Elements != null)
                return restResponse.Content.Elements;
            return new List<string>();
        }

        public void RefreshSession()
        {
            var resource = "session/refresh";
            POSTWithNullResponse<ErrorResponse>(resource);
        }

        /// <summary>
        /// Builds a search limited to FILE types, with the global flag passed through, and filters
        /// the result to FILE again.
        /// </summary>
        public List<Element> SearchFile(string searchText, string deviceGuid, bool global)
        {
            Headers.Clear();
            var request = new ListDataSearchRequest();
            request.offset = 0;
            request.limit = 0;
            request.filter = new Filter();
            request.filter.fileTypes.Add(ElementType.FILE);
            request.filter.filter = searchText;
            request.global = global;
            request.deviceGuid = deviceGuid;

            SetHeadersKey(HttpHeaderKey.TALLATIX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            var url = new UrlBuilder("list/search");
            var readDetailsResponse = Post<ListDataSearchRequest, ElementsListResponse>(url.Build(), request);

            var returnvalue = new List<Element>();
            if (readDetailsResponse != null && readDetailsResponse.Content != null &&
                readDetailsResponse.Content.elements != null)
            {
                returnvalue =
                    readDetailsResponse.Content.elements.Where(el => el.ElementType == ElementType.FILE).ToList();
            }

            return returnvalue;
        }

        /// <summary>
        /// Wraps the flag in a BooleanDTO and PUTs it to devices/{deviceGuid}/encryption.
        /// </summary>
        public RestResponseObject<ErrorResponse> SetEncryption(string deviceGuid, bool isEncrypted)
        {
            Headers.Clear();
            var url = new UrlBuilder(string.Format("devices/{0}/encryption", deviceGuid));

            var req = new BooleanDTO();
            req.Value = isEncrypted;


            return this.PutWithErrorResponse(url.Build(), req);
        }

        /// <summary>
        /// Sets the headers that go with a file request: the URL-encoded name from file.Ll, size,
        /// modification time as a Unix timestamp, operation name, checksum and hex IV. They stay
        /// set until a later call clears Headers.
        /// </summary>
        protected void SetFileHeaders(FileSystemChangeDto file, string IV, TallatixOperation operation)
        {
            SetHeadersKey(HttpHeaderKey.TALLATIX_DISPLAY_NAME, StringsUtils.RawUrlEncode(file.Ll));
            SetHeadersKey(HttpHeaderKey.TALLATIX_LENGTH, file.Size.ToString());
            var modTime = DateTimeHelper.DateTimeToUnixTimeStamp(file.LastModyficationTime);
            SetHeadersKey(HttpHeaderKey.TALLATIX_MODIFICATION_TIME, modTime.ToString());
            SetHeadersKey(HttpHeaderKey.TALLATIX_OPERATION, operation.ToString());
            SetHeadersKey(HttpHeaderKey.TALLATIX_HASHCODE, file.CheckSum);
            SetHeadersKey(HttpHeaderKey.TALLATIX_EHASHCODE, IV);
        }

        /// <summary>
        /// Splits the decoded blob into a 32-byte tag, a 12-byte nonce and the rest as ciphertext,
        /// so a 76-byte blob has 32 bytes of ciphertext. The decrypted result must hold at least 48
        /// bytes: the key in bytes 0 to 31, then the device guid in bytes 32 to 47. Only when that
        /// guid matches deviceGuid are the first 32 bytes returned; otherwise the result is null.
        /// </summary>
        private byte[] DecryptAesKey(string base64Key, string password, string deviceGuid)
        {
            byte[] key = null;
            var encryptedData = Convert.FromBase64String(base64Key);
            if (encryptedData.Length > 12)
            {
                var tag = new byte[32];
                Array.Copy(encryptedData, 0, tag, 0, 32);

                var nonce = new byte[12];
                Array.Copy(encryptedData, 32, nonce, 0, 12);

                var ciphertext = new byte[encryptedData.Length - (32 + 12)];
                Array.Copy(encryptedData, 32 + 12, ciphertext, 0, ciphertext.Length);

                var decryptedKey = CryptographyHelper.DecryptAESKey(ciphertext, password, nonce, tag);
                if (decryptedKey.Length >= 48)
                {
                    var guidBytes = new byte[16];
                    Array.Copy(decryptedKey, 32, guidBytes, 0, 16);
                    if (CompareGuid(guidBytes, deviceGuid))
                    {
                        key = new byte[32];
                        Array.Copy(decryptedKey, 0, key, 0, 32);
                    }
                }
            }

            return key;
        }
    }
}
