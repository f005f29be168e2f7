/*
 * Turns raw file-watcher events into FileSystemChangeDto notifications for subscribers of
 * FileSystemChanged. FileSystemChangeTracker_FileSystemChanged runs on the watcher's thread, drops
 * unwanted changes, queues the rest once per path and change type, and signals _waitHandle. A
 * worker thread in ProcessDetectedChanges drains that queue in order, expands directory renames
 * and deletes into per-file changes using the backup repository, and raises the event. _locker
 * guards the queue and its duplicate index together, and ConfigurationChanged starts or tears down
 * the watchers and the worker. Missed files reported by TempDirHelper are replayed through the
 * same event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Tallatix.Kodo.Core.Infrastructure;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Infrastructure.FileSystemTracking;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.FileSystem;

namespace Tallatix.Kodo.Core.Services
{
    public class FileSystemChangeTrackerService : LogService, IDisposable
    {
        /// <summary>
        /// Static, so the queue and duplicate index of every instance are guarded by one lock; both
        /// always change together under it.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// A finished or aborted Thread cannot be restarted, so ConfigurationChanged creates a new
        /// one whenever this one is not alive.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Set once per queued change. It stays signalled until the worker's WaitOne consumes it,
        /// so a change queued while the worker is busy is not missed.
        /// </summary>
        private AutoResetEvent _waitHandle;

        /// <summary>
        /// Subscribes to both sources but does not start the worker. The worker starts only in
        /// ConfigurationChanged, which builds a fresh thread whenever this one is not alive.
        /// </summary>
        public FileSystemChangeTrackerService()
        {

            _thread = new Thread(ProcessDetectedChanges);
            _thread.Priority = ThreadPriority.AboveNormal;
            _waitHandle = new AutoResetEvent(false);
            FileSystemDetectedChanged = new LinkedList<FileSystemChange>();
            ChangedDictionary = new Dictionary<HashKey, string>();
            FileSystemChangeTracker.Instance.FileSystemChanged += FileSystemChangeTracker_FileSystemChanged;
            TempDirHelper.OnFreeSpaceAvailableIsEnable += TempDirHelper_OnFreeSpaceAvailableIsEnable;

        }

        /// <summary>
        /// Raised on the worker thread, and for replayed files on whatever thread TempDirHelper
        /// raises its event, so handlers are not called on the thread that subscribed.
        /// </summary>
        public event Action<FileSystemChangeDto> FileSystemChanged;
        public void ConfigurationChanged()
        {
            // Watching runs only with a valid licence and auto login enabled. The included network
            // shares are passed to the tracker on every call, and the worker is started if it is
            // not already alive.
            if (GlobalService.Settings.ValidLicence && GlobalService.Settings.AutoLoginEnable)
            {
                FileSystemChangeTracker.Instance.UpdateFileWatchers(GlobalService.Settings.GetIncludedNetworkShares());
                if (!_thread.IsAlive)
                {
                    _thread = new Thread(ProcessDetectedChanges);
                    _thread.Priority = ThreadPriority.AboveNormal;
                    _thread.Start();
                }
            }
            else
            {
                if (_thread.IsAlive)
                {
                    _thread.Abort();
                }

                FileSystemChangeTracker.Instance.Dispose();
            }
        }

        public void Dispose()
        {
            // Without this, the static TempDirHelper event would keep this instance reachable and
            // keep calling it after disposal.
            TempDirHelper.OnFreeSpaceAvailableIsEnable -= TempDirHelper_OnFreeSpaceAvailableIsEnable;

            if (_thread.IsAlive)
            {
                _thread.Abort();
            }

            FileSystemChangeTracker.Instance.Dispose();
        }

        /// <summary>
        /// Filters on the watcher's thread before anything is queued. It drops null names, paths
        /// DirectoryHelper places under the AppData path, paths in the temp directory, over-long
        /// names or paths, names starting with '~' unless deleted, items already gone, and items
        /// marked Temporary.
        /// </summary>
        protected void FileSystemChangeTracker_FileSystemChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (e.Name == null)
                {
                    return;
                }

                var isAppData = DirectoryHelper.IsSubdirectory(e.FullPath, ApplicationConfigurationManager.AppData + "\\...\\");
                var isTemp = e.FullPath.StartsWith(GlobalService.Settings.TempDirectory, StringComparison.InvariantCultureIgnoreCase);

                if (isAppData || isTemp)
                {
                    return;
                }

                var name = Path.GetFileName(e.FullPath);
                var nameLength = Encoding.UTF8.GetByteCount(Path.GetFileName(name));
                // The limits count UTF-8 bytes, not characters. A 128-character name made of
                // two-byte characters counts as 256 bytes and is rejected, although it is under
                // 255 characters.
                var pathLength = Encoding.UTF8.GetByteCount(e.FullPath);

                if (nameLength > 255 || pathLength > 1279)
                {
                    Serilog.Log.Error("FileSystemChangeTracker_FileSystemChanged - Path to long: {path}", e.FullPath);
                    return;
                }

                // Names starting with '~' are skipped unless the change is a delete, so their
                // removal still reaches DetectDeletedFiles.
                if (Path.GetFileName(e.Name).StartsWith("~") && e.ChangeType != WatcherChangeTypes.Deleted)
                {
                    return;
                }

                var fileSystemChange = new FileSystemChange
                {
                    FileSystemEventArgs = e
                };

                // A deleted item can no longer be inspected on disk, so only other changes are
                // checked for existence and attributes, and IsFile is set only here.
                if (e.ChangeType != WatcherChangeTypes.Deleted)
                {
                    var isDirectory = Directory.Exists(e.FullPath);
                    var isFile = FileHelper.FileExists(e.FullPath, true);

                    if (!isDirectory && !isFile)
                        return;

                    // If the item vanishes between the existence check and this call, the
                    // resulting FileNotFoundException or DirectoryNotFoundException is caught
                    // below and the change is dropped silently.
                    var attributes = File.GetAttributes(e.FullPath);
                    if ((attributes & FileAttributes.Temporary) == FileAttributes.Temporary)
                    {
                        return;
                    }

                    fileSystemChange.IsFile = (attributes & FileAttributes.Directory) != FileAttributes.Directory;
                }

                // Only one pending entry per path and change type is kept. Example: three Changed
                // events for a.txt before the worker dequeues give one queued change, while a
                // Created and a Changed for it give two. The key is removed when the worker
                // dequeues, so later changes queue again.
                lock (_locker)
                {
                    var hashkey = new HashKey(fileSystemChange);
                    if (ChangedDictionary.ContainsKey(hashkey))
                    {
                        return;
                    }

                    ChangedDictionary.Add(hashkey, string.Empty);

                    FileSystemDetectedChanged.AddLast(fileSystemChange);

                    _waitHandle.Set();
                }
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors are logged by message only and, unlike other failures, do not
                // trigger SendLogs.
                Serilog.Log.Error("FileSystemChangeTracker_FileSystemChanged Unauthorized Access Exception {message}", ex.Message);
            }
            catch (Exception e1)
            {
                Serilog.Log.Error(e1, "Error occurred on detecting change");

                SendLogs();
            }
        }

        /// <summary>
        /// Worker loop that runs while GlobalService.IsRunning holds. It handles one change per
        /// iteration, pausing 2 ms after each, and blocks on _waitHandle when the queue is empty.
        /// </summary>
        protected void ProcessDetectedChanges()
        {
            while (GlobalService.IsRunning)
            {
                try
                {
                    FileSystemChange detectedChange = null;

                    var isAnyChange = false;
                    lock (_locker)
                    {
                        isAnyChange = FileSystemDetectedChanged.Count > 0;
                    }
                    if (isAnyChange)
                    {
                        // The count is read again under a second lock because the queue may have
                        // changed after the first check. Dequeuing and removing the duplicate key
                        // happen together, so the index always matches the queue.
                        lock (_locker)
                        {
                            if (FileSystemDetectedChanged.Count == 0)
                            {
                                Thread.Sleep(20);
                                continue;
                            }
                            detectedChange = FileSystemDetectedChanged.First.Value;
                            FileSystemDetectedChanged.RemoveFirst();
                            ChangedDictionary.Remove(new HashKey(detectedChange));
                        }

                        var path = detectedChange.FileSystemEventArgs.FullPath;
                        // A renamed directory is expanded from the backup records under its old
                        // path. For each recorded file no longer on disk, a Deleted change is
                        // raised for the old path and, when the new path is included, a Changed
                        // change for the new one. Example: renaming C:\d\old to C:\d\new turns a
                        // backed-up C:\d\old\a.txt into Deleted for it and Changed for
                        // C:\d\new\a.txt.
                        if (!detectedChange.IsFile && detectedChange.FileSystemEventArgs.ChangeType == WatcherChangeTypes.Renamed)
                        {
                            if (GlobalService.Settings.IsDirectoryIncluded(path))
                            {
                                var renamedEventArgs = detectedChange.FileSystemEventArgs as RenamedEventArgs;
                                if (renamedEventArgs != null)
                                {
                                    List<BackupFile> backupFiles;
                                    using (IUnitOfWork unitOfWork = new UnitOfWork())
                                    {
                                        var backupRepository = new BackupRepository(unitOfWork);
                                        backupFiles = backupRepository.GetFilesFromDir(renamedEventArgs.OldFullPath);
                                    }

                                    foreach (var backupFile in backupFiles)
                                    {
                                        if (!FileHelper.FileExists(backupFile.FullName, true))
                                        {
                                            var fileSystemChange = new FileSystemChangeDto(backupFile.FullName, ChangeType.Deleted);

                                            FileSystemChanged(fileSystemChange);

                                            var pathAfterRename = backupFile.FullName.Replace(renamedEventArgs.OldFullPath, renamedEventArgs.FullPath);
                                            if (GlobalService.Settings.IsFileIncluded(pathAfterRename, out var includeExclude))
                                            {
                                                var fileSystemChangeAfterRename = new FileSystemChangeDto(pathAfterRename, ChangeType.Changed, GlobalService.Settings.TempDirectory, includeExclude.MgmtClass);

                                                FileSystemChanged(fileSystemChangeAfterRename);
                                            }
                                        }
                                    }

                                    Thread.Sleep(5);
                                }
                            }
                        }
                        else if (detectedChange.FileSystemEventArgs.ChangeType == WatcherChangeTypes.Deleted)
                        {
                            DetectDeletedFiles(detectedChange, path);
                        }
                        else if (detectedChange.IsFile)
                        {
                            var changedType =
                                detectedChange.FileSystemEventArgs.ChangeType == WatcherChangeTypes.Created ? ChangeType.Created :
                                detectedChange.FileSystemEventArgs.ChangeType == WatcherChangeTypes.Renamed ? ChangeType.Renamed :
                                detectedChange.FileSystemEventArgs.ChangeType == WatcherChangeTypes.Deleted ? ChangeType.Deleted :
                                ChangeType.Changed;

                            IncludeExclude ownerIncludeExclude = null;
                            var isIncluded = GlobalService.Settings.IsFileIncluded(detectedChange.FileSystemEventArgs.FullPath, out ownerIncludeExclude);

                            // A renamed file is sent as a delete of the old path plus a change
                            // under the new path.
                            if (detectedChange.FileSystemEventArgs is RenamedEventArgs && isIncluded)
                            {
                                var renamedEventArgs = (RenamedEventArgs)detectedChange.FileSystemEventArgs;

                                var fileSystemChange = new FileSystemChangeDto(renamedEventArgs.OldFullPath, ChangeType.Deleted, GlobalService.Settings.TempDirectory, ownerIncludeExclude == null ? string.Empty : ownerIncludeExclude.MgmtClass);
                                FileSystemChanged(fileSystemChange);

                                fileSystemChange = new FileSystemChangeDto(renamedEventArgs.FullPath, changedType, GlobalService.Settings.TempDirectory, ownerIncludeExclude == null ? string.Empty : ownerIncludeExclude.MgmtClass);
                                FileSystemChanged(fileSystemChange);
                            }
                            else if (changedType == ChangeType.Deleted || isIncluded)
                            {
                                Serilog.Log.Debug("Queue count {count} - Change detected for: {path}, fileSystem: {@fileSystem}", FileSystemDetectedChanged.Count, detectedChange.FileSystemEventArgs.FullPath, detectedChange.FileSystemEventArgs);
                                // MgmtClass comes from the include rule that matched, or is empty
                                // when none did.
                                var fileSystemChange = new FileSystemChangeDto(detectedChange.FileSystemEventArgs.FullPath, changedType, GlobalService.Settings.TempDirectory, ownerIncludeExclude == null ? string.Empty : ownerIncludeExclude.MgmtClass);
                                FileSystemChanged(fileSystemChange);
                            }
                        }

                        Thread.Sleep(2);
                    }
                    else
                    {
                        _waitHandle.WaitOne();
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged at Debug level and the loop moves on; the failed
                    // change has already been dequeued and is not retried.
                    Serilog.Log.Debug(e, "ProcessDetectedChanges error");
                }
            }
        }
        /// <summary>
        /// Used as a set of pending keys; the values are always empty strings.
        /// </summary>
        protected Dictionary<HashKey, string> ChangedDictionary { get; private set; }

        /// <summary>
        /// FIFO queue of accepted changes: the watcher thread appends at the end and the worker
        /// takes from the front.
        /// </summary>
        protected LinkedList<FileSystemChange> FileSystemDetectedChanged { get; private set; }
        /// <summary>
        /// Resolves a deleted path against the backup records. If any backup files are recorded
        /// under it as a directory, each one no longer on disk is reported as a deleted file, with
        /// a 10 ms pause per record. Otherwise the path is split into directory and name, and that
        /// single file is reported deleted when it has a backup record. Paths outside the included
        /// directories are ignored.
        /// </summary>
        private void DetectDeletedFiles(FileSystemChange detectedChange, string path)
        {
            if (GlobalService.Settings.IsDirectoryIncluded(path))
            {
                using (IUnitOfWork unitOfWork = new UnitOfWork())
                {
                    var backupRepository = new BackupRepository(unitOfWork);
                    var backupFiles = backupRepository.GetFilesFromDir(path);
                    if (backupFiles.Count > 0)
                    {
                        foreach (var backupFile in backupFiles)
                        {
                            if (!FileHelper.FileExists(backupFile.FullName, true))
                            {
                                var fileSystemChange = new FileSystemChangeDto(backupFile.FullName, ChangeType.Deleted)
                                {
                                    IsFile = true
                                };

                                FileSystemChanged(fileSystemChange);
                            }
                            Thread.Sleep(10);
                        }
                    }
                    else
                    {
                        var fileName = Path.GetFileName(path);
                        var directory = Path.GetDirectoryName(path);
                        if (backupRepository.Get(directory, fileName) != null)
                        {
                            var fileSystemChange = new FileSystemChangeDto(detectedChange.FileSystemEventArgs.FullPath, ChangeType.Deleted)
                            {
                                IsFile = true
                            };

                            FileSystemChanged(fileSystemChange);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replays the files TempDirHelper reports as missed, raising FileSystemChanged only for
        /// entries of type TempFile. It holds TempDirHelper's own lock while iterating and then
        /// clears the dictionary, so each entry is replayed once; a failing subscriber call is
        /// logged and the loop continues.
        /// </summary>
        private void TempDirHelper_OnFreeSpaceAvailableIsEnable(Dictionary<string, FileSystemChangeDto> missedFile)
        {
            try
            {
                var missedFilesLocker = TempDirHelper.GetMissedFilesLocker();

                if (missedFile == null || missedFile.Count == 0)
                    return;

                lock (missedFilesLocker)
                {
                    foreach (var item in missedFile)
                    {
                        try
                        {
                            if (item.Value != null && item.Value.TempFileType == TempFileType.TempFile)
                                FileSystemChanged?.Invoke(item.Value);
                        }
                        catch (Exception e)
                        {
                            Serilog.Log.Error(e, "TempDirHelper_OnFreeSpaceAvailableIsEnable exception:");
                        }
                    }

                    missedFile.Clear();
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "TempDirHelper_OnFreeSpaceAvailableIsEnable exception:");
            }
        }
    }

    /// <summary>
    /// Duplicate-detection key for queued changes. Equality compares Path with the ordinal string
    /// operator, so C:\A.txt and c:\a.txt are different keys. The hash is the sum of both parts'
    /// hashes, so equal keys always hash equally.
    /// </summary>
    public class HashKey : IEquatable<HashKey>
    {
        public HashKey(FileSystemChange Change)
        {
            Path = Change.FileSystemEventArgs.FullPath;
            ChangeType = Change.FileSystemEventArgs.ChangeType;
        }

        public WatcherChangeTypes ChangeType { get; set; }
        public string Path { get; set; }

        public bool Equals(HashKey other)
        {
            if (Path == other.Path && ChangeType == other.ChangeType)
            {
                return true;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            return obj is HashKey && Equals((HashKey)obj);
        }

        public override int GetHashCode()
        {
            return Path.GetHashCode() + ChangeType.GetHashCode();
        }
    }
}
