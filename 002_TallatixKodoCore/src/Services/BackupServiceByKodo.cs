/*
 * Tracks which local files have been backed up to the Kodo server, stages changed files in
 * temporary storage, and then uploads or deletes them remotely. A change first goes through
 * TrySendToTemporaryStorage, which rejects files that are unready, empty or unchanged, and records
 * a TemporaryBackupFile with a temp copy of the file. TrySendToRemoteStorage then either deletes
 * the remote file or uploads it, encrypted when encryption is enabled. After that it creates or
 * updates the BackupFile record and removes the temporary entry. Two static locks are shared by
 * all instances: _remoteLocker is held around BackupFile record work that follows a remote call,
 * and _tempLocker around temporary-record work. Repository changes persist only through the shared
 * UnitOfWork's Commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core;
using System.Data.Entity.Validation;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Exceptions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Tsm;

namespace Tallatix.Kodo.Core.Services
{
    public class BackupServiceByKodo : LogService
    {
        /// <summary>
        /// The repository is built on the same UnitOfWork, so its AddEntity, UpdateEntity and
        /// DeleteEntity calls are persisted by the Commit calls in this class.
        /// </summary>
        public BackupServiceByKodo(UnitOfWork unitOfWork)
        {
            UnitOfWork = unitOfWork;
            BackupRepository = new BackupRepository(unitOfWork);
        }

        protected BackupRepository BackupRepository { get; set; }
        protected UnitOfWork UnitOfWork { get; private set; }

        /// <summary>
        /// Static, so every instance in the process takes the same lock. SendToRemoteStorage holds
        /// this lock and then takes _tempLocker through DeleteFileFromTempraryStorage, so the order
        /// is remote first, then temp.
        /// </summary>
        private static readonly object _remoteLocker = new object();
        private static readonly object _tempLocker = new object();

        /// <summary>
        /// Commits after each deletion, so earlier deletions stay persisted if a later step fails.
        /// DeleteBackupFile swallows its own errors. An exception from the listing or from a Commit
        /// ends the loop and is only logged.
        /// </summary>
        public void DeleteAllBackupFiles()
        {
            try
            {
                var files = GetBackupFiles();
                foreach (var file in files)
                {
                    DeleteBackupFile(file);
                    UnitOfWork.Commit();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "DeleteAllBackupFiles:");
            }
        }

        /// <summary>
        /// Only marks the record for deletion; the caller must commit. Returns false if the
        /// repository throws.
        /// </summary>
        public bool DeleteBackupFile(BackupFile backupFile)
        {
            try
            {
                BackupRepository.DeleteEntity(backupFile);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The local BackupFile record is removed only when the server reports a successful delete.
        /// A missing record is not an error. Exceptions from the REST call propagate to the caller,
        /// which is DeleteFromRemoteStorage here.
        /// </summary>
        public bool DeleteFileAsMobile(FileSystemChangeDto fileChanged)
        {
            using (var fileRestService = new BackupFileRestService(GlobalService.Settings.KodoServer))
            {
                bool result = fileRestService.DeleteKodoFile(fileChanged);
                if (result)
                {
                    lock (_remoteLocker)
                    {
                        var fileBackup = BackupRepository.Get(fileChanged.Hl, fileChanged.Ll);
                        if (fileBackup != null)
                        {
                            BackupRepository.DeleteEntity(fileBackup);
                            UnitOfWork.Commit();
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Builds a list of the distinct Hl directory values across all BackupFile records. For
        /// each one it lists that directory on the server for this device. It then drops local
        /// records whose Ll matches no remote element's DisplayName.
        /// </summary>
        public void DeleteFromLocalStorageZombieFiles()
        {
            try
            {
                var localDirectories = BackupRepository.GetAll()
                                                       .Select(d => d.Hl)
                                                       .Distinct()
                                                       .ToList();
                foreach (var localDirectory in localDirectories)
                {
                    var localFiles = BackupRepository.GetBackupFilesByDirectory(localDirectory)
                                                     .ToList();

                    var remoteFiles = new List<Element>();

                    using (var fileRestService = new RestoreRestService(GlobalService.Settings.KodoServer))
                    {
                        // Local backslash separators are turned into forward slashes before URL
                        // encoding, and a leading slash is added, so a directory stored as
                        // Docs\Work is requested as /Docs/Work in encoded form.
                        var encodedDirectory = localDirectory.Replace("\\", "/");
                        encodedDirectory = StringsUtils.RawUrlEncode(encodedDirectory);
                        remoteFiles = fileRestService.ListMobileDir(GlobalService.Settings.DeviceGuid, "/" + encodedDirectory, DateTime.Now, false);
                    }

                    foreach (var file in localFiles)
                    {
                        // String == is an ordinal, case-sensitive comparison. If the remote
                        // listing comes back empty, every record in that directory is deleted.
                        var abookiFile = remoteFiles.FirstOrDefault(e => e.DisplayName == file.Ll);
                        if (abookiFile == null)
                        {
                            // Each deletion is committed on its own, so if a later exception is
                            // swallowed below, deletions already made stay in place.
                            lock (_remoteLocker)
                            {
                                BackupRepository.DeleteEntity(file);
                                UnitOfWork.Commit();
                            }
                        }
                    }
                }
            }

            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The record is deleted and committed before the temp file is removed. If removing the
        /// file throws after the commit, the record is already gone but the method still returns
        /// false.
        /// </summary>
        public bool DeleteTemporaryBackupFile(TemporaryBackupFile temporaryBackupFile)
        {
            try
            {
                BackupRepository.DeleteEntity(temporaryBackupFile);
                UnitOfWork.Commit();
                TemporaryBackupFile.DeleteTemporaryBackupFile(temporaryBackupFile.TemporaryFilePath);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public IList<BackupFile> GetBackupFiles() => BackupRepository.GetAll().ToList();

        /// <summary>
        /// Only temporary records whose TempFileType is Backup are returned.
        /// </summary>
        public IList<TemporaryBackupFile> GetTemporaryBackupFiles()
        {
            return BackupRepository.GetAllTemporaryBackupFiles()
                                   .Where(tf => tf.TempFileType == FileType.Backup)
                                   .ToList();
        }

        /// <summary>
        /// Success depends only on SendFile returning a non-null response; the response's content
        /// is not inspected.
        /// </summary>
        public bool SendToRemoteStorageAsMobile(FileSystemChangeDto fileChanged)
        {
            using (var fileRestService = new BackupFileRestService(GlobalService.Settings.KodoServer))
            {
                var result = fileRestService.SendFile(fileChanged);
                if (result == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Deleted changes go to remote deletion, and every other ChangeType is uploaded.
        /// </summary>
        public bool TrySendToRemoteStorage(FileSystemChangeDto fileChange)
        {
            if (fileChange.ChangeType == ChangeType.Deleted)
            {
                return DeleteFromRemoteStorage(fileChange);
            }
            else
            {
                return SendToRemoteStorage(fileChange);
            }
        }

        /// <summary>
        /// Returns true when the change should be passed on for upload. Any exception makes it
        /// return false.
        /// </summary>
        public bool TrySendToTemporaryStorage(FileSystemChangeDto fileSystemChange)
        {
            try
            {
                // Paths that IsPathToLongForTSM rejects are dropped before any file or repository
                // access.
                if (fileSystemChange.IsPathToLongForTSM())
                {
                    return false;
                }

                // VSS changes skip all the file-system checks below, and their Size is not
                // refreshed from disk.
                if (fileSystemChange as VssFileSystemChangeDto == null)
                {
                    if (fileSystemChange.ChangeType == ChangeType.Deleted)
                    {
                        // A deletion event is ignored if the file exists again when it is handled.
                        if (FileHelper.FileExists(fileSystemChange.FullName, true))
                        {
                            return false;
                        }
                        // A deletion goes forward only if a BackupFile record exists, meaning
                        // something was backed up. It returns here, before IsFileChanged, so no
                        // temporary record is ever created for a deletion.
                        lock (_remoteLocker)
                        {
                            var backupFile = BackupRepository.Get(fileSystemChange.Hl, fileSystemChange.Ll);
                            if (backupFile == null)
                            {
                                return false;
                            }
                            return true;
                        }
                    }

                    // The second argument tells the readiness check whether this change is a
                    // creation.
                    if (!FileHelper.IsFileReadyToBackup(fileSystemChange.FullName, fileSystemChange.ChangeType == ChangeType.Created))
                    {
                        return false;
                    }

                    FileInfo fileInfo = new FileInfo(fileSystemChange.FullName);

                    // Zero-length files are never backed up.
                    if (fileInfo.Length == 0)
                    {
                        return false;
                    }

                    // Size is taken from disk here and later stored in the BackupFile by
                    // SendToRemoteStorage.
                    fileSystemChange.Size = fileInfo.Length;
                }

                return IsFileChanged(fileSystemChange);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes what IsFileChanged set up, matching the temporary record by Hl, Ll and
        /// BackupDate. Non-VSS changes always have their temp copy removed. VSS changes have it
        /// removed only when CopyFileToTempFolder is set, which is the case in which IsFileChanged
        /// created one. Errors are swallowed, so it is safe to call from the catch blocks of other
        /// methods.
        /// </summary>
        protected void DeleteFileFromTempraryStorage(FileSystemChangeDto fileChanged)
        {
            try
            {
                lock (_tempLocker)
                {
                    var tempFile = BackupRepository.GetTemporaryBackupFile(fileChanged.Hl, fileChanged.Ll, fileChanged.BackupDate);
                    if (fileChanged as VssFileSystemChangeDto == null)
                    {
                        fileChanged.DeleteTempFile();
                        if (tempFile != null)
                        {
                            BackupRepository.DeleteEntity(tempFile);
                        }
                    }
                    else
                    {
                        if (((VssFileSystemChangeDto)fileChanged).CopyFileToTempFolder)
                        {
                            fileChanged.DeleteTempFile();
                            if (tempFile != null)
                            {
                                BackupRepository.DeleteEntity(tempFile);
                            }
                        }
                    }

                    // Commit runs even when no record was found, which persists whatever else is
                    // pending in the UnitOfWork.
                    UnitOfWork.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// SQL CE and data errors return false so the deletion can be retried. Any other exception
        /// is logged only at Debug level and returns true, so the change is treated as handled.
        /// </summary>
        protected bool DeleteFromRemoteStorage(FileSystemChangeDto fileChanged)
        {
            try
            {
                return DeleteFileAsMobile(fileChanged);
            }
            catch (SqlCeException se)
            {
                Log.Error(se, "SqlCeException Error on Deleting from KODO:");
                SendLogs();
                return false;
            }
            catch (DataException de)
            {
                // For validation failures, each failing entity and property is logged before the
                // general error entry.
                if (de is DbEntityValidationException)
                {
                    foreach (var eve in ((DbEntityValidationException)de).EntityValidationErrors)
                    {
                        Log.Error("Entity of type \"{name}\" in state \"{state}\" has the following validation errors:",
                                  eve.Entry.Entity.GetType().Name, eve.Entry.State);
                        foreach (var ve in eve.ValidationErrors)
                        {
                            Log.Error("- Property: \"{name}\", Error: \"{error}\"",
                                      ve.PropertyName, ve.ErrorMessage);
                        }
                    }
                }
                Log.Error(de, "DataException Error on Deleting from KODO:");
                SendLogs();
                return false;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Exception Error on Deleting from KODO:");
                SendLogs();
                return true;
            }
        }

        /// <summary>
        /// Decides whether a change is new work and, if so, queues it in temporary storage under
        /// _tempLocker. Returns false when the file is unchanged, already queued, or could not be
        /// staged.
        /// </summary>
        protected bool IsFileChanged(FileSystemChangeDto fileChanged)
        {
            try
            {
                lock (_tempLocker)
                {
                    var backupFile = BackupRepository.Get(fileChanged.Hl, fileChanged.Ll);
                    if (backupFile != null)
                    {
                        // The checksum matches the last completed backup, so nothing has changed
                        // since then.
                        if (backupFile.CheckSum.Equals(fileChanged.CheckSum, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return false;
                        }
                    }
                    // A temporary record with the same BackupDate means this exact change is
                    // already queued.
                    var tempFile = BackupRepository.GetTemporaryBackupFile(fileChanged.Hl, fileChanged.Ll, fileChanged.BackupDate);
                    if (tempFile != null)
                    {
                        return false;
                    }

                    // The modification time is read from disk and used to find a queued entry from
                    // an earlier event. If that entry has the same checksum, this event is a
                    // duplicate of work already queued.
                    fileChanged.LastModyficationTime = FileHelper.GetLastModyficationTime(fileChanged.FullName);
                    tempFile = BackupRepository.GetTemporaryBackupFileByLastModyfication(fileChanged.Hl, fileChanged.Ll, fileChanged.LastModyficationTime);
                    if (tempFile != null)
                    {
                        if (tempFile.CheckSum.Equals(fileChanged.CheckSum, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return false;
                        }
                    }
                    // A temp record and copy are created for non-VSS changes, or for VSS changes
                    // with CopyFileToTempFolder. Any other VSS change returns true without one.
                    if ((fileChanged as VssFileSystemChangeDto == null || ((VssFileSystemChangeDto)fileChanged).CopyFileToTempFolder))
                    {
                        var temporaryBackupFile = new TemporaryBackupFile(fileChanged);
                        BackupRepository.AddEntity(temporaryBackupFile);
                        // The record is committed before the copy is made. If CopyFileToTemp
                        // fails, the record and any partial copy are removed again and the change
                        // is rejected.
                        UnitOfWork.Commit();
                        if (!fileChanged.CopyFileToTemp())
                        {
                            DeleteFileFromTempraryStorage(fileChanged);
                            return false;
                        }

                    }
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                DeleteFileFromTempraryStorage(fileChanged);
            }
            catch (IOException)
            {
                DeleteFileFromTempraryStorage(fileChanged);
            }
            catch (SqlCeLockTimeoutException se)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                Log.Error(se, "Lock Error on Sending to temporary storage:");
                SendLogs();
            }
            catch (DataException de)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                Log.Error(de, "DataException Error on Sending to temporary storage:");
                SendLogs();
            }
            catch (Exception e)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                string fileName = fileChanged.Hl + "\\" + fileChanged.Ll;
                Log.Error(e, "Error on Sending to temporary storage, File path: {path}", fileName);

                SendLogs();
            }
            return false;
        }

        protected bool SendToRemoteStorage(FileSystemChangeDto fileChanged)
        {
            try
            {
                // Encryption is used only when settings exist and UseEncryption is true. Otherwise
                // the plain mobile upload path is taken.
                if (GlobalService.Settings.EncryptionSettings != null && GlobalService.Settings.EncryptionSettings.UseEncryption)
                {
                    using (var tsmBackupService = new TsmBackupService())
                    {
                        var password = GlobalService.Settings.EncryptionSettings.GetPassword();
                        if (!String.IsNullOrEmpty(password))
                        {
                            using (var fileRestService = new BackupFileRestService(GlobalService.Settings.KodoServer))
                            {
                                // A session key is requested from the server for each file using
                                // the stored password. Item1 is used as the key for
                                // BackupAndEncryptObject.
                                var sessionKey = fileRestService.GetSessionKeyAndEncryptedKeyGuid(GlobalService.Settings.DeviceGuid, password);
                                if (sessionKey == null || sessionKey.Item1 == null)
                                {
                                    Log.Error("Incorect AES key: {key}", fileChanged.FullName);
                                    return false;
                                }
                                // A new IV is generated for each upload.
                                byte[] iv = CryptographyHelper.GenerateIV();
                                if (!fileRestService.BackupAndEncryptObject(fileChanged, sessionKey.Item1, iv))
                                {
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            // Without a password the user is notified and the upload fails. The
                            // temporary entry is left in place, so the change can be sent again
                            // once a password is set.
                            NotificationService.Instance.SendNotification(new Notification(NotificationType.EncryptionPasswordRequired, NotificationCategory.KodoHistory, false));
                            Log.Error("Encryption password not set.");
                            SendLogs();
                            return false;
                        }
                    }
                }
                else
                {
                    if (!SendToRemoteStorageAsMobile(fileChanged))
                    {
                        return false;
                    }
                }

                // Reached only after the upload succeeded. The record is then created or refreshed
                // with the new BackupDate, CheckSum and Size, which IsFileChanged later compares
                // against.
                lock (_remoteLocker)
                {
                    var backupFile = BackupRepository.Get(fileChanged.Hl, fileChanged.Ll);
                    if (backupFile == null)
                    {
                        backupFile = fileChanged.Map<FileSystemChangeDto, BackupFile>(true);
                        backupFile.Backup(fileChanged.BackupDate, fileChanged.CheckSum, fileChanged.Size);
                        BackupRepository.AddEntity(backupFile);
                    }
                    else
                    {
                        backupFile.Backup(fileChanged.BackupDate, fileChanged.CheckSum, fileChanged.Size);
                        BackupRepository.UpdateEntity(backupFile);
                    }
                    // The BackupFile is saved here, so a failed commit reaches the handlers below.
                    UnitOfWork.Commit();
                    // Temporary state is cleared only after the commit, so a failed commit leaves
                    // the queued copy available.
                    DeleteFileFromTempraryStorage(fileChanged);
                }
            }
            catch (FileNotFoundException)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                return true;
            }
            catch (FileExcludedFromBackupException)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                return true;
            }
            catch (OptimisticConcurrencyException cre)
            {
                // Concurrency problems ...
                Log.Error(cre, "Concurrency Error on Sending to KODO:");
                SendLogs();
                // Each conflicting entry is refreshed with ClientWins, so the local values
                // overwrite the stored ones, and then committed again. If this second Commit
                // throws, the exception leaves the method. Either way the upload is reported as
                // failed.
                var ctx = UnitOfWork.DataContext;
                foreach (var entry in cre.StateEntries)
                {
                    ctx.Refresh(System.Data.Entity.Core.Objects.RefreshMode.ClientWins, entry);
                }
                UnitOfWork.Commit();
                return false;
            }
            catch (DbEntityValidationException devex)
            {
                // Each failing entity and property is logged separately, then the logs are sent.
                foreach (var eve in devex.EntityValidationErrors)
                {
                    Log.Error("Entity of type \"{name}\" in state \"{state}\" has the following validation errors:",
                              eve.Entry.Entity.GetType().Name, eve.Entry.State);
                    foreach (var ve in eve.ValidationErrors)
                    {
                        Log.Error("- Property: \"{name}\", Error: \"{error}\"",
                                  ve.PropertyName, ve.ErrorMessage);
                    }
                }
                SendLogs();
            }
            catch (SqlCeLockTimeoutException se)
            {
                Log.Error(se, "Sql Error on Sending to KODO:");
                SendLogs();
                return false;
            }
            catch (EntityCommandExecutionException ece)
            {
                Log.Error(ece, "Entity Error on Sending to KODO:");
                SendLogs();
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unexpected error on Sending to KODO:");
                SendLogs();
                return false;
            }
            return true;
        }
    }
}
