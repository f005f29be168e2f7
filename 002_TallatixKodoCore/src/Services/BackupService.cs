/*
 * Keeps a local database of backed-up files and of pending temporary copies, and pushes
 * file-system changes to remote storage. TrySendToTemporaryStorage filters a change and, through
 * IsFileChanged, records a TemporaryBackupFile and copies the file aside. TrySendToRemoteStorage
 * either deletes the object remotely or backs it up, encrypting through the REST backup service
 * when encryption is on. After a backup it adds or updates the BackupFile row and drops the
 * temporary entry. Static lockers serialise repository work across instances, and a static set of
 * (Hl, Ll) pairs keeps two encrypted uploads of the same object from overlapping.
 */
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
using Tallatix.TsmApi.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tallatix.Kodo.Core.Services
{
    /// <summary>
    /// The repository is built on the same UnitOfWork, so entities it adds or deletes are saved by
    /// this service's Commit calls.
    /// </summary>
    public class BackupService : LogService
    {
        #region Lockers
        /// <summary>
        /// The lockers and the dictionary are static, so they are shared by every BackupService
        /// instance, whatever UnitOfWork it holds.
        /// </summary>
        private static readonly object _kodoConfirmLocker = new object();
        /// <summary>
        /// Guards reads and writes of BackupFile rows, which concurrent backups, deletions and the
        /// zombie cleanup all touch.
        /// </summary>
        private static readonly object _remoteLocker = new object();
        /// <summary>
        /// Guards TemporaryBackupFile rows together with the temporary copies on disk.
        /// </summary>
        private static readonly object _tempLocker = new object();
        /// <summary>
        /// Keys are (Hl, Ll) pairs of objects whose encrypted upload is in progress; only key
        /// presence matters, the bool value is never read.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<string, string>, bool> _currentBackupedObjects = new ConcurrentDictionary<Tuple<string, string>, bool>();
        #endregion

        #region Constructor
        public BackupService(UnitOfWork unitOfWork)
        {
            UnitOfWork = unitOfWork;
            BackupRepository = new BackupRepository(unitOfWork);
        }
        #endregion

        /// <summary>
        /// Commits after each deletion, so rows already removed stay removed if a later step fails.
        /// DeleteBackupFile swallows its own errors, so only a failing Commit or listing ends the
        /// loop, and that failure is only logged.
        /// </summary>
        public void DeleteAllBackupFiles()
        {
            try
            {
                var backupFiles = GetBackupFiles();
                foreach (var backupFile in backupFiles)
                {
                    DeleteBackupFile(backupFile);
                    UnitOfWork.Commit();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "DeleteAllBackupFiles:");
            }
        }

        /// <summary>
        /// Marks the row for deletion without committing, so the caller must call Commit; returns
        /// false when DeleteEntity throws.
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
        /// The attribute lets the catch-all below also catch process-corrupted-state exceptions
        /// such as access violations on .NET Framework, so a failure in the listing calls ends this
        /// method instead of the process.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void DeleteFromLocalStorageZombieFiles()
        {
            try
            {
                // Walks each file space depth first with an explicit stack, starting at the root
                // separator. For every directory it compares the local rows with the objects
                // listed remotely and deletes rows with no remote counterpart.
                using (var tsmListService = new TsmListService())
                {
                    var fileSpaces = tsmListService.GetFileSpaces();
                    foreach (var drive in fileSpaces)
                    {
                        var directoriesToLoop = new Stack<string>();
                        directoriesToLoop.Push(Path.DirectorySeparatorChar.ToString());
                        while (directoriesToLoop.Count > 0)
                        {
                            var directory = directoriesToLoop.Pop();
                            var tsmObjects = tsmListService.GetObjectsFromRemoteStorage(drive, directory);
                            var fullDirectoryName = string.Empty;
                            // A multi-character file space is formatted as a UNC prefix and a
                            // single letter as a drive: drive "srv" with directory "\docs" gives
                            // "\\srv\docs", drive "C" gives "C:\docs".
                            if (drive.Length > 1)
                            {
                                fullDirectoryName = $@"\\{drive}{directory}";
                            }
                            else
                                fullDirectoryName = $@"{drive}:{directory}";
                            var backupFiles = new List<BackupFile>();
                            // Only the read and each delete-and-commit hold _remoteLocker, so
                            // other backups can interleave between files of the same directory.
                            lock (_remoteLocker)
                            {
                                backupFiles = this.BackupRepository.GetBackupFilesByDirectory(fullDirectoryName, false).ToList();
                            }
                            foreach (var backupFile in backupFiles)
                            {
                                // Matches the remote FullNameWithDrive against the stored FullName
                                // with a linear scan, so each directory costs rows times listed
                                // objects.
                                if (tsmObjects.FirstOrDefault(f => f.FullNameWithDrive == backupFile.FullName) == null)
                                {
                                    lock (_remoteLocker)
                                    {
                                        BackupRepository.DeleteEntity(backupFile);
                                        UnitOfWork.Commit();
                                    }
                                }
                            }
                            // Subdirectories are pushed by FullName, the drive-less form that
                            // GetObjectsFromRemoteStorage takes alongside the drive.
                            tsmObjects.Where(t => !t.IsFile).ToList().ForEach(t => directoriesToLoop.Push(t.FullName));
                        }
                    }
                }
            }
            catch
            {
                // Any exception abandons the rest of the walk silently; rows deleted before it
                // were already committed.
                return;
            }
        }

        /// <summary>
        /// The row is deleted and committed before the file on disk is removed, so if removing the
        /// file throws, the method returns false although the row is already gone.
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

        public IList<BackupFile> GetBackupFiles()
        {
            return BackupRepository.GetAll().ToList();
        }

        public IList<TemporaryBackupFile> GetTemporaryBackupFiles()
        {
            // Only temporary entries of type Backup are returned; other temporary file types stay
            // out of this list.
            return BackupRepository.GetAllTemporaryBackupFiles().Where(tf => tf.TempFileType == Enums.FileType.Backup).ToList();
        }

        //---------------------------------------

        #region Private/Protected

        protected BackupRepository BackupRepository { get; set; }
        protected UnitOfWork UnitOfWork { get; private set; }

        /// <summary>
        /// Deleted changes go to remote deletion and every other change type goes to a backup.
        /// </summary>
        public bool TrySendToRemoteStorage(FileSystemChangeDto fileChange)
        {
            if (fileChange.ChangeType == ChangeType.Deleted)
            {
                return DeleteFromRemoteStorage(fileChange);
            }

            return SendToRemoteStorage(fileChange);
        }

        /// <summary>
        /// Returns true only when the change should go on to remote storage; any failure, including
        /// an exception, means the change is not queued.
        /// </summary>
        public bool TrySendToTemporaryStorage(FileSystemChangeDto fileSystemChange)
        {
            try
            {
                if (fileSystemChange.IsPathToLongForTSM())
                {
                    return false;
                }

                // VssFileSystemChangeDto changes skip the existence, readiness and size checks and
                // go straight to IsFileChanged.
                if (!(fileSystemChange is VssFileSystemChangeDto))
                {
                    if (fileSystemChange.ChangeType == ChangeType.Deleted)
                    {
                        // A deletion is dropped when the file exists again at that path.
                        if (FileHelper.FileExists(fileSystemChange.FullName, true))
                        {
                            return false; // if file exists then creating new file is the best option
                        }
                        // A deletion is worth sending only when a BackupFile row exists for the
                        // same Hl and Ll.
                        lock (_remoteLocker)
                        {
                            if (BackupRepository.Get(fileSystemChange.Hl, fileSystemChange.Ll) == null)
                            {
                                return false;//if file is not in remote storage then there is no need to delete it
                            }
                            return true;
                        }
                    }

                    // The second argument is true only for Created changes.
                    if (!FileHelper.IsFileReadyToBackup(fileSystemChange.FullName, fileSystemChange.ChangeType == ChangeType.Created))
                    {
                        return false;
                    }
                    var fileInfo = new FileInfo(fileSystemChange.FullName);

                    // Empty files are never queued; otherwise the length read here becomes the
                    // change's Size, which IsFileChanged and the later backup use.
                    if (fileInfo.Length == 0)
                    {
                        return false;
                    }

                    fileSystemChange.Size = fileInfo.Length;
                }
                return this.IsFileChanged(fileSystemChange);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the temporary copy and its row for a change. VSS changes are cleaned only when
        /// CopyFileToTempFolder is set, the same condition under which IsFileChanged created them.
        /// Errors are swallowed so the catch blocks that call this are not interrupted.
        /// </summary>
        protected void DeleteFileFromTempraryStorage(FileSystemChangeDto fileChanged)
        {
            try
            {
                lock (_tempLocker)
                {
                    // The row is found by Hl, Ll and BackupDate, so the change must carry the same
                    // BackupDate it had when it was queued.
                    var tempFile = BackupRepository.GetTemporaryBackupFile(fileChanged.Hl, fileChanged.Ll, fileChanged.BackupDate);
                    if (!(fileChanged is VssFileSystemChangeDto))
                    {
                        fileChanged.DeleteTempFile();
                        if (tempFile != null)
                        {
                            BackupRepository.DeleteEntity(tempFile);
                        }
                    }
                    else if (((VssFileSystemChangeDto)fileChanged).CopyFileToTempFolder)
                    {
                        fileChanged.DeleteTempFile();
                        if (tempFile != null)
                        {
                            BackupRepository.DeleteEntity(tempFile);
                        }
                    }

                    // Commits even when nothing was deleted.
                    UnitOfWork.Commit();
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// With encryption on, the REST service must first mark the file as deleted, and a false
        /// reply stops before the remote delete. The remote object is deleted next, then the local
        /// row. Every exception path returns false; TsmException returns without logging.
        /// </summary>
        protected bool DeleteFromRemoteStorage(FileSystemChangeDto fileChanged)
        {
            try
            {
                // The remote object is identified by Hl, Ll, Size and BackupDate taken from the
                // change.
                var tempFileToDelete = new TsmObjectDto(fileChanged.Hl, fileChanged.Ll, fileChanged.Size, fileChanged.BackupDate);
                using (var tsmDeleteService = new TsmDeleteService())
                {
                    if (GlobalService.Settings.EncryptionSettings != null && GlobalService.Settings.EncryptionSettings.UseEncryption)
                    {
                        if (!SetFileAsDeleted(fileChanged))
                        {
                            return false;
                        }
                    }
                    tsmDeleteService.DeleteObject(tempFileToDelete);
                }
                // A missing row is not an error; the method still returns true.
                lock (_remoteLocker)
                {
                    var backupFile = BackupRepository.Get(fileChanged.Hl, fileChanged.Ll);
                    if (backupFile != null)
                    {
                        BackupRepository.DeleteEntity(backupFile);
                        UnitOfWork.Commit();
                    }
                }
            }
            catch (TsmException)
            {
                return false;
            }
            catch (SqlCeException ex)
            {
                Serilog.Log.Error(ex, "SqlCeException Error on Deleting from TSM:");
                SendLogs();
                return false;
            }
            catch (DataException ex)
            {
                // DbEntityValidationException derives from DataException, so it lands here, and
                // each failing property is logged before the general message.
                if (ex is System.Data.Entity.Validation.DbEntityValidationException)
                {
                    foreach (var item in ((System.Data.Entity.Validation.DbEntityValidationException)ex).EntityValidationErrors)
                    {
                        Serilog.Log.Error("Entity of type \"{name}\" in state \"{state}\" has the following validation errors:", item.Entry.Entity.GetType().Name, item.Entry.State);
                        foreach (var err in item.ValidationErrors)
                        {
                            Serilog.Log.Error("- Property: \"{name}\", Error: \"{error}\"", err.PropertyName, err.ErrorMessage);
                        }
                    }
                }
                Serilog.Log.Error(ex, "DataException Error on Deleting from TSM:");
                SendLogs();
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Exception Error on Deleting from TSM");
                SendLogs();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the change needs a remote backup. It returns false if the stored
        /// BackupFile already has the same checksum (ignoring case), or a temporary entry already
        /// exists for the same Hl, Ll and BackupDate. It also returns false if a temporary entry
        /// with the same last modification time has the same checksum. Otherwise it records a
        /// temporary entry and copies the file, undoing both when the copy fails.
        /// </summary>
        protected bool IsFileChanged(FileSystemChangeDto fileChanged)
        {
            try
            {
                lock (_tempLocker)
                {
                    var backupFile = BackupRepository.Get(fileChanged.Hl, fileChanged.Ll);
                    if (backupFile != null && backupFile.CheckSum.Equals(fileChanged.CheckSum, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return false;
                    }


                    TemporaryBackupFile tempFile;
                    tempFile = BackupRepository.GetTemporaryBackupFile(fileChanged.Hl, fileChanged.Ll, fileChanged.BackupDate);
                    if (tempFile != null)
                    {
                        return false;
                    }

                    // The time is stored on the change before the lookup and before the
                    // TemporaryBackupFile is built from it.
                    fileChanged.LastModyficationTime = FileHelper.GetLastModyficationTime(fileChanged.FullName);
                    tempFile = BackupRepository.GetTemporaryBackupFileByLastModyfication(fileChanged.Hl, fileChanged.Ll, fileChanged.LastModyficationTime);
                    if (tempFile != null && tempFile.CheckSum.Equals(fileChanged.CheckSum, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }

                    // VSS changes without CopyFileToTempFolder are neither recorded nor copied,
                    // yet still return true.
                    if (!(fileChanged is VssFileSystemChangeDto) || ((VssFileSystemChangeDto)fileChanged).CopyFileToTempFolder)
                    {
                        var temporaryBackupFile = new TemporaryBackupFile(fileChanged);
                        BackupRepository.AddEntity(temporaryBackupFile);
                        // The row is committed before the copy, so a failed copy leaves a row that
                        // the cleanup call then deletes. Monitor locks are reentrant, so that call
                        // taking _tempLocker again while it is held does not block.
                        UnitOfWork.Commit();
                        if (!fileChanged.CopyFileToTemp())
                        {
                            DeleteFileFromTempraryStorage(fileChanged);
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // The catch blocks run after _tempLocker is released; the cleanup takes it again.
                // Every exception path ends in the false return below.
                DeleteFileFromTempraryStorage(fileChanged);
            }
            catch (IOException)
            {
                DeleteFileFromTempraryStorage(fileChanged);
            }
            catch (SqlCeLockTimeoutException ex)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                Serilog.Log.Error(ex, "Lock Error on Sending to temporary storage:");
                SendLogs();
            }
            catch (DataException ex)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                Serilog.Log.Error(ex, "DataException Error on Sending to temporary storage:");
                SendLogs();
            }
            catch (Exception ex)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                // Hl and Ll are joined with a backslash only for the log message.
                var fullFilePath = fileChanged.Hl + "\\" + fileChanged.Ll;
                Serilog.Log.Error(ex, "Error on Sending to temporary storage, File path: {path}", fullFilePath);
                SendLogs();
            }
            return false;
        }

        //return true - backuped successfully, false to retry sending to TSM
        protected bool SendToRemoteStorage(FileSystemChangeDto fileChanged)
        {
            // Uploads the file with or without encryption, then, under _remoteLocker, creates or
            // updates the BackupFile row, commits and drops the temporary entry.
            try
            {
                using (var tsmBackupService = new TsmBackupService())
                {
                    // Encryption needs a stored password; without one the user is notified and the
                    // method returns false.
                    if (GlobalService.Settings.EncryptionSettings != null && GlobalService.Settings.EncryptionSettings.UseEncryption)
                    {
                        string password = GlobalService.Settings.EncryptionSettings.GetPassword();
                        if (!string.IsNullOrEmpty(password))
                        {
                            try
                            {
                                // The file stays in the session for the whole encrypted send and
                                // is removed in the outer finally on every exit.
                                SessionRefreshHelper.Instance.AddFileToSession(fileChanged);
                                using (var backupService = new BackupRESTService(GlobalService.Settings.KodoServer))
                                {


                                    //encrypt symetric key and read session key
                                    var keyGuid = backupService.GetSessionKeyAndEncryptedKeyGuid(GlobalService.Settings.DeviceGuid, password);
                                    // Item1 is the key used to encrypt and Item2 is sent back with
                                    // the confirmation; a null tuple or a null key returns false
                                    // before anything is uploaded.
                                    if (keyGuid?.Item1 == null)
                                    {
                                        Serilog.Log.Error("Incorect AES key: {name}", fileChanged.FullName);
                                        return false;
                                    }

                                    // encrypt the file and store it locally
                                    var iv = CryptographyHelper.GenerateIV(12);


                                    var itemTuple = new Tuple<string, string>(fileChanged.Hl, fileChanged.Ll);

                                    // A thread that finds the pair present sleeps in one-second
                                    // steps, still holding the lock, until the owner removes the
                                    // pair in its finally; it then claims the pair itself.
                                    // TryRemove does not take this lock, so the owner can always
                                    // release it.
                                    lock (_currentBackupedObjects)
                                    {
                                        if (!_currentBackupedObjects.ContainsKey(itemTuple))
                                        {
                                            _currentBackupedObjects.TryAdd(itemTuple, true);
                                        }
                                        else
                                        {
                                            do
                                            {
                                                //delay for when file is in progress
                                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                            } while (_currentBackupedObjects.ContainsKey(itemTuple));
                                            _currentBackupedObjects.TryAdd(itemTuple, true);
                                        }
                                    }

                                    try
                                    {
                                        // The encrypted size replaces the plain size, so the
                                        // BackupFile row records what was actually stored.
                                        var encryptedFileSize = tsmBackupService.BackupAndEncryptObject(fileChanged, keyGuid.Item1, iv);
                                        fileChanged.Size = encryptedFileSize;

                                        // confirm encrypted file with kodo server
                                        Element result = null;
                                        // Confirmations are serialised across all instances.
                                        lock (_kodoConfirmLocker)
                                        {
                                            result = backupService.ConfirmFileEncryption(fileChanged, iv, keyGuid.Item2);
                                        }

                                        // The file has already been sent at this point, yet a null
                                        // confirmation returns false and no BackupFile is written.
                                        if (result == null)
                                        {
                                            return false;
                                        }
                                    }
                                    finally
                                    {
                                        // This runs on every exit from the encrypted send,
                                        // including early returns and exceptions, and removes this
                                        // pair, so callers waiting for it are released.
                                        _currentBackupedObjects.TryRemove(itemTuple, out _);
                                    }
                                }
                            }
                            finally
                            {
                                SessionRefreshHelper.Instance.RemoveFileFromSession(fileChanged);
                            }
                        }
                        else
                        {
                            NotificationService.Instance.SendNotification(new Notification(NotificationType.EncryptionPasswordRequired, NotificationCategory.KodoHistory, false));
                            Serilog.Log.Error("Encryption password not set.");
                            SendLogs();
                            return false;
                        }
                    }
                    else
                    {
                        tsmBackupService.BackupObject(fileChanged);
                    }
                }

                // Reached only after the upload finished without throwing.
                lock (_remoteLocker)
                {
                    var backupFile = BackupRepository.Get(fileChanged.Hl, fileChanged.Ll);
                    if (backupFile == null)
                    {
                        // A new row is mapped from the change. Backup sets date, checksum and size
                        // for both new and existing rows.
                        backupFile = Mapper.Map<FileSystemChangeDto, BackupFile>(fileChanged, true);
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
                    // The temporary copy goes only after the commit; this call swallows its own
                    // errors.
                    DeleteFileFromTempraryStorage(fileChanged);
                }
            }
            catch (TsmException ex)
            {
                Serilog.Log.Error(ex, "TSM Error by file name: " + fileChanged.FullName + " on Sending to TSM: ");
                return false;
            }
            catch (FileNotFoundException)
            {
                // A vanished file, like an excluded one below, returns true after dropping the
                // temporary entry, so the change is treated as finished.
                DeleteFileFromTempraryStorage(fileChanged);
                return true;
            }
            catch (FileExcludedFromBackupException)
            {
                DeleteFileFromTempraryStorage(fileChanged);
                return true;
            }
            catch (OptimisticConcurrencyException ex)
            {
                Serilog.Log.Error(ex, "Concurrency Error on Sending to TSM:");
                SendLogs();
                // Each conflicting entry is refreshed with ClientWins, so the pending values
                // overwrite the stored ones on the commit that follows. The method still returns
                // false.
                foreach (var entry in ex.StateEntries)
                {
                    UnitOfWork.DataContext.Refresh(RefreshMode.ClientWins, entry);
                }
                UnitOfWork.Commit();
                return false;
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                // Logs the entity type, its state and each failing property with its message.
                foreach (var item in ex.EntityValidationErrors)
                {
                    Serilog.Log.Error("Entity of type \"{name}\" in state \"{state}\" has the following validation errors:", item.Entry.Entity.GetType().Name, item.Entry.State);
                    foreach (var err in item.ValidationErrors)
                    {
                        Serilog.Log.Error("- Property: \"{name}\", Error: \"{error}\"", err.PropertyName, err.ErrorMessage);
                    }
                }
                SendLogs();
            }
            catch (SqlCeLockTimeoutException ex)
            {
                Serilog.Log.Error(ex, "Sql Error on Sending to TSM:");
                SendLogs();
                return false;
            }
            catch (EntityCommandExecutionException ex)
            {
                Serilog.Log.Error(ex, "Entity Error on Sending to TSM:");
                SendLogs();
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unexpected error on Sending to TSM:");
                SendLogs();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Asks the REST backup service to mark the file as deleted; its reply decides whether
        /// DeleteFromRemoteStorage goes on to delete the object remotely.
        /// </summary>
        protected bool SetFileAsDeleted(FileSystemChangeDto fileChanged)
        {
            fileChanged.FullName.Replace(@"\", @"/");
            using (BackupRESTService service = new BackupRESTService(GlobalService.Settings.KodoServer))
            {
                return service.DeleteFile(fileChanged);
            }
        }
        #endregion
    }
}
