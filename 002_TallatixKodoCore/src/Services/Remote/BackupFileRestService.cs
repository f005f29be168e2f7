using System;
using System.Collections.Generic;
using System.IO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services.Remote
{
    /// <summary>
    /// Sends the content of backed up files to the server itself when the policy transfers files
    /// through the API only (UseKodoAPI), instead of to the storage manager.
    /// </summary>
    public class BackupFileRestService : BackupRESTService
    {
        /// <summary>
        /// AES-GCM appends a 16-byte tag to the ciphertext.
        /// </summary>
        private const int GcmTagSize = 16;

        private string _encryptionKeyGuid;

        public BackupFileRestService(string server) : base(server)
        {
        }

        /// <summary>
        /// Keeps the key GUID for BackupAndEncryptObject, to which the caller hands on only the key.
        /// </summary>
        public new Tuple<byte[], string> GetSessionKeyAndEncryptedKeyGuid(string deviceGuid, string password)
        {
            var sessionKey = base.GetSessionKeyAndEncryptedKeyGuid(deviceGuid, password);
            _encryptionKeyGuid = sessionKey.Item2;
            return sessionKey;
        }

        public bool DeleteKodoFile(FileSystemChangeDto fileChanged)
        {
            return DeleteFile(fileChanged);
        }

        /// <summary>
        /// Uploads the file as it is; null when the server does not confirm the file.
        /// </summary>
        public Element SendFile(FileSystemChangeDto fileChanged)
        {
            using (var fileStream = OpenSource(fileChanged))
            {
                return PutFile(fileChanged, HttpClientRestHelper.GetFileSystemChangeHeaders(fileChanged), fileStream, fileStream.Length, null);
            }
        }

        /// <summary>
        /// Uploads the file encrypted with the session key and the IV, which goes along
        /// as a hex header; the key GUID from GetSessionKeyAndEncryptedKeyGuid names the key.
        /// </summary>
        public bool BackupAndEncryptObject(FileSystemChangeDto fileChanged, byte[] key, byte[] iv)
        {
            var headers = HttpClientRestHelper.GetFileSystemChangeHeaders(fileChanged, CryptographyHelper.ByteArrayToHexString(iv));
            using (var fileStream = OpenSource(fileChanged))
            using (var encryptedStream = CryptographyHelper.GetEncryptStream(fileStream, key, iv))
            {
                return PutFile(fileChanged, headers, encryptedStream, fileStream.Length + GcmTagSize, _encryptionKeyGuid) != null;
            }
        }

        private Element PutFile(FileSystemChangeDto fileChanged, Dictionary<string, string> headers, Stream content, long length, string encryptionKeyGuid)
        {
            var fileFullPath = fileChanged.FullName.Replace("\\", "/");
            var url = new UrlBuilder(string.Format("res/file/{0}", StringsUtils.RawUrlEncode(fileFullPath)));
            if (encryptionKeyGuid != null)
            {
                url.AddParam(QueryStringKey.encKey, encryptionKeyGuid);
            }

            var client = new HttpClientRestHelper(Server, CookieContainer);
            var restResponse = client.PutStream<ElementResponse>(headers, content, url.Build(), length);
            if (restResponse != null && restResponse.Content != null && restResponse.Content.elements != null)
                return restResponse.Content.elements;
            return null;
        }

        /// <summary>
        /// Reads the temporary copy, or the shadow copy of a change that is not staged in the temp
        /// folder. A missing file throws FileNotFoundException, which the backup takes as a file
        /// that is gone.
        /// </summary>
        private static FileStream OpenSource(FileSystemChangeDto fileChanged)
        {
            var vssFileChanged = fileChanged as VssFileSystemChangeDto;
            var path = vssFileChanged != null && !vssFileChanged.CopyFileToTempFolder ? vssFileChanged.SnapshotPath : fileChanged.TemporaryFileName;
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
    }
}
