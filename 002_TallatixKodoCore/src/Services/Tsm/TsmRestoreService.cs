/*
 * Runs a restore on a pool thread. It takes a storage-manager session, finds the backup version in
 * force at the requested time and streams its data in 256 KiB parts into the target file,
 * optionally through a decrypting stream. After success or cancellation the session goes back to
 * the pool. After any failure it is closed and the file at the path is deleted. CancelRestoring
 * stops the copy loop between parts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Infrastructure.Tsm;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.TsmApi.Net;

namespace Tallatix.Kodo.Core.Services.Tsm
{
    /// <summary>
    /// Restores one object version from the storage manager to a path.
    /// </summary>
    public class TsmRestoreService : IDisposable
    {
        /// <summary>
        /// Static, so CancelRestoring on any instance stops the restore started last.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Host and credentials of another node; left null for the local instance, which signs on
        /// with the pool's own settings.
        /// </summary>
        private string _host;

        private string _password;

        private string _username;

        /// <summary>
        /// Chooses the session source in AcquireSession.
        /// </summary>
        private bool _isLocal = true;

        public TsmRestoreService()
        {
            _isLocal = true;
        }

        public TsmRestoreService(string host, string username, string password)
        {
            _host = host;
            _username = username;
            _password = password;
            _isLocal = false;
        }

        public void Dispose()
        {
        }

        public void CancelRestoring()
        {
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Restores the version that was active at pointInTime (now when null); progress gets the bytes of each
        /// part read. The result is the number of bytes read.
        /// </summary>
        public Task<long> RestoreObject(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, Action<long> progress)
        {
            return Restore(tsmObjectDto, pointInTime, restorePath, progress,
                fileStream => fileStream);
        }

        /// <summary>
        /// As RestoreObject, for an object sent AES-GCM encrypted; the data is decrypted while written, and a wrong
        /// key or damaged data fails with a CryptoException.
        /// </summary>
        public Task<long> RestoreEncryptedObject(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, byte[] key, byte[] iv, Action<long> progress)
        {
            // The count returned and the progress calls measure the encrypted bytes read, not the
            // plain bytes written.
            return Restore(tsmObjectDto, pointInTime, restorePath, progress,
                fileStream => CryptographyHelper.GetDecryptStream(fileStream, key, iv));
        }

        private Task<long> Restore(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, Action<long> progress, Func<Stream, Stream> getTargetStream)
        {
            // Each restore replaces the shared source and captures its token before the task
            // starts. An earlier restore keeps its old token, which later CancelRestoring calls no
            // longer reach.
            cancellationTokenSource = new CancellationTokenSource();
            var ct = cancellationTokenSource.Token;
            return Task.Run(() =>
            {
                long restoredSize = 0;
                // Stays null until a session is acquired, so the catch and finally below can tell
                // whether there is one to close or free.
                TsmSession session = null;
                try
                {
                    session = AcquireSession();
                    session.Proxy.ConnectToFileSpace(tsmObjectDto.FileSpace);
                    var map = Mapper.Map<TsmObjectDto, TsmObject>(tsmObjectDto, true);
                    // Uses now when no time is given, and takes the first version returned.
                    var tsmObject = session.Proxy.GetBackupInfoByPointInTime(map.Hl, map.Ll, pointInTime ?? DateTime.Now, TsmObjectType.FILE)
                        .FirstOrDefault();
                    if (tsmObject == null)
                        throw new TsmException("No backup version of " + tsmObjectDto.FullNameWithDrive + " at " + pointInTime);

                    // BeginRestore is paired with EndRestore in the finally below, so the restore
                    // is ended even when writing throws or the restore is cancelled.
                    session.Proxy.BeginRestore(tsmObject);
                    try
                    {
                        var buffer = new byte[262144];
                        int length;
                        // FileMode.Create truncates any existing file at the path.
                        using (var targetStream = getTargetStream(new FileStream(restorePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
                        {
                            // Cancellation is checked before each read, so no further part is
                            // fetched once it is set. A read returning 0 ends the data.
                            while (!ct.IsCancellationRequested && (length = session.Proxy.GetData(buffer)) > 0)
                            {
                                targetStream.Write(buffer, 0, length);
                                // Parts of 262144, 262144 and 1000 bytes give a result of 525288.
                                restoredSize += length;
                                // Reports the size of this part, not a running total.
                                progress?.Invoke(length);
                            }
                        }
                    }
                    finally
                    {
                        session.Proxy.EndRestore();
                    }

                    // A cancelled restore leaves no partial file; it is not a failure, so the caller does not retry.
                    if (ct.IsCancellationRequested)
                        DeletePartiallyRestoredFile(restorePath);
                }
                catch (Exception)
                {
                    // The failed session is closed rather than returned to the pool. Setting it to
                    // null stops the finally from freeing it as well.
                    TsmSessionProvider.Instance.CloseSession(session);
                    session = null;
                    DeletePartiallyRestoredFile(restorePath);
                    throw;
                }
                finally
                {
                    // FreeSession signs the session off instead of pooling it if the pool dropped
                    // it meanwhile.
                    if (session != null)
                        TsmSessionProvider.Instance.FreeSession(session);
                }
                return restoredSize;
            });
        }

        private TsmSession AcquireSession()
        {
            // Both paths wait for a free session when the limit for that host, node and password
            // is reached.
            return _isLocal ? TsmSessionProvider.Instance.GetSession(true) : TsmSessionProvider.Instance.GetSession(_host, _username, _password);
        }

        private static void DeletePartiallyRestoredFile(string restorePath)
        {
            try
            {
                if (File.Exists(restorePath))
                    File.Delete(restorePath);
            }
            catch (Exception ex)
            {
                // Only logged, so the exception being rethrown by the caller's catch stays the one
                // that surfaces.
                Log.Error(ex, "Unable to delete partially restored file {path}", restorePath);
            }
        }
    }
}
