/*
 * Restores backed-up objects to a chosen path through TsmRestoreService, retrying failed attempts,
 * and reads and writes a restore dump file through FileSerializer. Each restore method starts an
 * asynchronous restore, adds up the bytes reported to its callback, and blocks on a continuation.
 * The continuation disposes the restore service and returns the task's result, or handles the
 * failure. On failure the caller's callback receives the negated byte count of that attempt, and
 * the method calls itself with one retry fewer until none are left, then returns -1. The encrypted
 * path first asks the REST backup service for a key and IV, and returns -2 when there is no
 * encryption password, the key is invalid or decryption fails.
 */
using System;
using System.Linq;

using Serilog;

using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.IO;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Tsm;

using Org.BouncyCastle.Crypto;

namespace Tallatix.Kodo.Core.Services
{
    public class RestoreService : LogService, IDisposable
    {
        #region Fields, Properties

        protected FileSerializer<TsmRestoreDumpDto> TemporaryTsmObjectsSerializer
        {
            get;
            private set;
        }

        #endregion

        #region Constructors and Destructor

        public RestoreService()
        {
            this.TemporaryTsmObjectsSerializer = new FileSerializer<TsmRestoreDumpDto>();
        }

        #endregion

        #region Public Methods and Operators

        public void Dispose()
        {
        }

        /// <summary>
        /// A missing or unreadable dump file gives a new empty dump instead of an exception.
        /// </summary>
        public TsmRestoreDumpDto GetTsmRestoreDump()
        {
            try
            {
                return this.TemporaryTsmObjectsSerializer.Deserialize(ApplicationConfigurationManager.TsmRestoreDump);
            }
            catch { }

            return new TsmRestoreDumpDto();
        }

        public long RestorEncryptedObject(string server, string node, string password, RestoreObject restorObject, DateTime? pointInTime, string restorePath, int retry, Action<long> callback)
        {
            // Without an encryption password, -2 is returned at once and no server is contacted.
            if (!string.IsNullOrEmpty(restorObject.EncryptionPasword))
            {
                TsmRestoreService restoreService = new TsmRestoreService(server, node, password);

                KeyAndIV keyAndIV = null;

                // The key is requested from Settings.KodoServer; the server, node and password
                // arguments go only to the Tsm restore service.
                using (BackupRESTService backupService = new BackupRESTService(Settings.KodoServer))
                {
                    keyAndIV = backupService.GetRestorKey(restorObject.FileGuid, restorObject.EncryptionPasword, restorObject.DeviceGuid);
                }

                if (keyAndIV != null && keyAndIV.IsValid)
                {
                    // Counts only this attempt's bytes, since each retry starts with its own
                    // counter.
                    long restoredSize = 0;

                    TsmObjectDto tsmObjectDto = restorObject.ToTsmObjectDto();

                    // .Result blocks the caller until this attempt and all its retries finish.
                    // Nested retries block inside the continuation of the previous attempt.
                    return restoreService.RestoreEncryptedObject(tsmObjectDto, pointInTime, restorePath,
                        keyAndIV.Key, keyAndIV.IV,
                        (i) =>
                        {
                            if (callback != null)
                            {
                                callback(i);
                            }

                            restoredSize += i;
                        })
                    .ContinueWith(t =>
                    {
                        restoreService.Dispose();

                        if (t.IsFaulted)
                        {
                            // Sends back the negated byte count of the failed attempt so a
                            // progress total can undo it before the retry.
                            callback?.Invoke(-restoredSize);

                            Exception ex = t.Exception.Flatten().InnerExceptions.FirstOrDefault() ?? t.Exception;

                            if (ex != null)
                            {
                                Log.Error(ex, "RestorEncryptedObject - unable to restore file: {path}", restorObject.FullNameWithDrive);
                            }

                            // A crypto failure returns -2 without any retry, the same code as a
                            // missing or invalid key.
                            if (ex is CryptoException)
                            {
                                return (-2);
                            }
                            else if (retry > 0)
                            {
                                // Example: retry 2 allows three attempts (2, 1, 0) before -1 is
                                // returned.
                                return RestorEncryptedObject(server, node, password, restorObject, pointInTime, restorePath, --retry, callback);
                            }
                            else
                            {
                                return (-1);
                            }
                        }

                        return (t.Result);
                    }).Result;
                }
                else
                {
                    // An invalid key is logged, the logs are sent, and -2 is returned without a
                    // restore attempt.
                    Log.Error("Encryption Key is invalid: {name}", restorObject.FullName);
                    SendLogs();
                    return (-2);
                }
            }
            else
            {
                return (-2);
            }
        }

        public long RestoreObject(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, int retry, Action<long> callback)
        {
            long restoredSize = 0;

            // Uses the default TsmRestoreService constructor, while RestoreObjectFromWorkstation
            // passes a server, node and password; the retry and undo handling is the same.
            TsmRestoreService restoreService = new TsmRestoreService();

            return restoreService.RestoreObject(tsmObjectDto, pointInTime, restorePath,
                (i) =>
                {
                    if (callback != null)
                    {
                        callback(i);
                    }

                    restoredSize += i;
                })
            .ContinueWith(t =>
            {
                restoreService.Dispose();

                if (t.IsFaulted)
                {
                    // Before retrying, the caller's running total is wound back by this attempt's
                    // bytes.
                    callback?.Invoke(-restoredSize);

                    Exception ex = t.Exception.Flatten().InnerExceptions.FirstOrDefault() ?? t.Exception;

                    if (ex != null)
                    {
                        Log.Error(ex, "RestoreObject - unable to restore file: {path}", tsmObjectDto.FullNameWithDrive);
                    }

                    if (retry > 0)
                    {
                        return RestoreObject(tsmObjectDto, pointInTime, restorePath, --retry, callback);
                    }
                    else
                    {
                        return (-1);
                    }
                }

                return (t.Result);
            }).Result;
        }

        public long RestoreObjectFromWorkstation(string server, string node, string password, TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, int retry, Action<long> callback)
        {
            long restoredSize = 0;

            // Connects as the given node on the given server, so objects of another workstation
            // can be restored.
            TsmRestoreService restoreService = new TsmRestoreService(server, node, password);

            return restoreService.RestoreObject(tsmObjectDto, pointInTime, restorePath,
                (i) =>
                {
                    if (callback != null)
                    {
                        callback(i);
                    }

                    restoredSize += i;
                })
            .ContinueWith(t =>
            {
                restoreService.Dispose();

                if (t.IsFaulted)
                {
                    callback?.Invoke(-restoredSize);

                    Exception ex = t.Exception.Flatten().InnerExceptions.FirstOrDefault() ?? t.Exception;

                    if (ex != null)
                    {
                        Log.Error(ex, "RestoreObjectFromWorkstation - unable to restore file: {path}", tsmObjectDto.FullNameWithDrive);
                    }

                    if (retry > 0)
                    {
                        return RestoreObjectFromWorkstation(server, node, password, tsmObjectDto, pointInTime, restorePath, --retry, callback);
                    }
                    else
                    {
                        return (-1);
                    }
                }

                return (t.Result);
            }).Result;
        }

        public void Save(TsmRestoreDumpDto tsmRestoreDumpDto)
        {
            // Writes to the same ApplicationConfigurationManager.TsmRestoreDump path that
            // GetTsmRestoreDump reads.
            this.TemporaryTsmObjectsSerializer.Serialize(tsmRestoreDumpDto, ApplicationConfigurationManager.TsmRestoreDump);
        }

        #endregion
    }
}
