/*
 * Scans the folders named by the include rules and reports new or changed files, then reports
 * remotely stored files whose local copy is gone; both kinds go out through FileSystemChanged.
 * ConfigurationChanged starts a run on a long-running task. A request that arrives during a run
 * sets _restartSynchronization, which makes every scan loop stop early and makes the continuation
 * start a fresh run. Only the first run waits one minute before it begins. An exceeded quota stops
 * scanning and refuses new runs, and a run that ends otherwise saves the settings and raises
 * SynchronizationFinished when a handler is attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Serilog;

using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Networking;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Tsm;

using ChangeType = Tallatix.Kodo.Core.Model.Storage.ChangeType;

namespace Tallatix.Kodo.Core.Services
{
    public class FileSynchronizationService : GlobalService, IDisposable
    {

        #region Fields, Properties

        /// <summary>
        /// Cleared once the first run has slept its one-minute delay, so later runs start at once.
        /// </summary>
        private bool _isFirstSynchronization;
        private bool _isQuotaExceeded;
        /// <summary>
        /// Refreshed only when UseKodoAPI is off, and read only to decide whether deleted files are
        /// checked against the Tsm storage.
        /// </summary>
        private bool _isServerAvailable;
        /// <summary>
        /// True while a run is active; a Synchronize call that sees it asks for a restart instead
        /// of starting a second task.
        /// </summary>
        private bool _isSynchronizing;
        /// <summary>
        /// Checked by every scan loop. Setting it ends the current run early, and the continuation
        /// clears it and starts over.
        /// </summary>
        private bool _restartSynchronization;

        #endregion

        #region Constructors and Destructor

        #endregion

        #region Public Methods and Operators

        public event Action<FileSystemChangeDto> FileSystemChanged;

        public event Action SynchronizationFinished;

        public event Action SynchronizationStarted;

        /// <summary>
        ///     Create a FileSynchronizationService object.
        /// </summary>
        public FileSynchronizationService()
            : base()
        {
            _isFirstSynchronization = true;
            _restartSynchronization = false;
            _isQuotaExceeded = false;
        }

        public void ConfigurationChanged()
        {
            if (Settings.ValidLicence && Settings.AutoLoginEnable)
            {
                if (!Settings.UseKodoAPI)
                {
                    // Reachability is probed only for the Tsm path, since with UseKodoAPI the flag
                    // is not read.
                    _isServerAvailable = NetworkPing.IsHostAvailable(Settings.Server, Settings.Port, Settings.UseVpn);
                }

                Synchronize();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The flag comes from a fresh probe of the configured server and port, not from the
        /// isAvailable argument.
        /// </summary>
        public void NetworkAvailabilityChanged(bool isAvailable)
        {
            if (!Settings.UseKodoAPI)
            {
                _isServerAvailable = NetworkPing.IsHostAvailable(Settings.Server, Settings.Port, Settings.UseVpn);
            }
        }

        public void QuotaExceeded(bool isExceeded)
        {
            if (isExceeded)
            {
                // A quota stop cancels any pending restart, so the continuation does not start a
                // run that would only return at once.
                _restartSynchronization = false;
            }

            _isQuotaExceeded = isExceeded;
        }

        public void ThresholdExceeded(bool isExceeded)
        {
            // do nothing
        }

        #endregion

        #region Methods

        /// <summary>
        /// Lazily yields the files of one merged include rule. Folders are matched by a regex built
        /// from Path, file names by a regex built from the extensions, and the settings' exclusions
        /// are applied on top. A Path starting with "*" means all fixed drives, and "\...\" stands
        /// for any depth of folders. Each nested loop rechecks the restart, quota and running
        /// flags, so enumeration can stop between any two files.
        /// </summary>
        protected IEnumerable<string> GetIncludedFiles(IncludeExclude include)
        {
            bool isAllDrives = include.Path.StartsWith("*");
            bool endsWithDotsWildcard = Regex.IsMatch(include.Path, @"\\\.\.\.\\$", RegexOptions.IgnoreCase);

            // A trailing "\...\" is cut before the test, so only a "\...\" inside the path makes
            // the rule need the folder regex. For example, "C:\Docs\...\" counts as absolute,
            // while "C:\Users\...\Docs\" does not.
            bool isAbsolutePath =
                !Regex.Replace(include.Path, @"\\\.\.\.\\$", "\\")
                    .Contains(@"\...\");

            string regexExtensions = string.Empty;

            // A "*.*" matches every name, also among other extensions of merged rules; otherwise
            // each extension becomes an escaped suffix alternative, so "*.doc" and "*.txt" give
            // "\.doc$|\.txt$".
            if (include.Extensions.Any(e => e.Extension.Equals("*.*")))
            {
                regexExtensions = ".*";
            }
            else
            {
                regexExtensions =
                    include.Extensions.Select(e => e.Extension)
                        .Aggregate(string.Empty,
                            (x, y) =>
                                (x.Length > 0
                                    ? x.Replace("*", string.Empty) + "|"
                                    : x.Replace("*", string.Empty)) + Regex.Escape(y.Replace("*", string.Empty)) +
                                "$");
            }

            // An empty extension list leaves an empty pattern, which matches every file name.
            var regExtensionsRegularExpression = new Regex(regexExtensions, RegexOptions.IgnoreCase);

            // Example: "*:\Users\...\Docs\" becomes "[a-zA-Z]:\\Users(\\[^...]+)*(\\)?Docs\\$", so
            // any drive and any folders between Users and Docs match. When the path ends in
            // "\...\", no "$" is added, so every folder below also matches.
            var regDirectoryRegularExpression = new Regex(include.Path
                .Replace("*:\\", "[a-zA-Z]:\\")
                .Replace("\\", "\\\\")
    .Replace("\\\\...\\\\", @"(\\[^\*\\\/:\?''<>|]+)*(\\)?") + (endsWithDotsWildcard ? string.Empty : "$"), RegexOptions.IgnoreCase);

            List<string> directories = new List<string>();

            if (isAllDrives)
            {
                // The all-drives root has its "*:\" replaced by each fixed drive's root, such as
                // "C:\" and "D:\"; removable and network drives are not searched.
                directories.AddRange(DriveInfo
                    .GetDrives()
                    .Where(d => d.DriveType == DriveType.Fixed)
                    .Select(d => include.RootDirectorySearchPath.Replace("*:\\", d.RootDirectory.Name)));
            }
            else if (include.IsSpecialDirectoryPattern)
            {
                // Special directory rules expand to their resolved folders, each with a trailing
                // "\...\" cut back to "\".
                directories.AddRange(include.GetIncludeExcludeSpecialDirectory()
                    .Select(d => Regex.Replace(d.Path, @"\\\.\.\.\\$", "\\")));
            }
            else
            {
                directories.Add(include.RootDirectorySearchPath);
            }

            foreach (string directory in directories)
            {
                if (_restartSynchronization || _isQuotaExceeded || !IsRunning)
                {
                    break;
                }

                // The walk receives the settings' full-directory exclusion test.
                Func<string, bool> isExcluded =
                    p =>
                        Settings.IsFullDirectoryExcluded(p);

                // Absolute rules take every folder the walk returns from the root, with subfolders
                // as IncludeSubdirectories says. The continue then skips the regex branch below.
                if (isAbsolutePath)
                {
                    IEnumerable<string> allDirectories =
                        DirectoryHelper.GetDirectories(directory, include.IncludeSubdirectories, isExcluded);

                    foreach (string dir in allDirectories)
                    {
                        if (_restartSynchronization || _isQuotaExceeded || !IsRunning)
                        {
                            break;
                        }

                        IEnumerable<string> directoryFiles = DirectoryHelper.GetFiles(dir,
                            regExtensionsRegularExpression);

                        foreach (string directoryFile in directoryFiles)
                        {
                            if (_restartSynchronization || _isQuotaExceeded || !IsRunning)
                            {
                                break;
                            }

                            // Single-file exclusions are applied only after the name has matched
                            // the extension regex.
                            if (!Settings.IsFileExcluded(directoryFile))
                                yield return (directoryFile);
                        }
                    }

                    continue;
                }

                IEnumerable<string> allExtendedDirectories = DirectoryHelper
                    .GetDirectories(directory, regDirectoryRegularExpression, include.IncludeSubdirectories, isExcluded);

                foreach (string extendedDirectory in allExtendedDirectories)
                {
                    if (_restartSynchronization || _isQuotaExceeded || !IsRunning)
                    {
                        break;
                    }

                    IEnumerable<string> directoryFiles = DirectoryHelper.GetFiles(extendedDirectory,
                        regExtensionsRegularExpression);

                    foreach (string directoryFile in directoryFiles)
                    {
                        if (_restartSynchronization || _isQuotaExceeded || !IsRunning)
                        {
                            break;
                        }

                        if (!Settings.IsFileExcluded(directoryFile))
                            yield return (directoryFile);
                    }
                }
            }
        }

        protected bool IsFileChanged(FileSystemChangeDto fileChanged)
        {
            try
            {
                using (IUnitOfWork unitOfWork = new UnitOfWork())
                {
                    BackupRepository backupRepository = new BackupRepository(unitOfWork);
                    Model.Storage.BackupFile backupStatus = backupRepository.Get(fileChanged.Hl, fileChanged.Ll);

                    // Unchanged only when the size is the same and the file was last written no
                    // later than the second of its last backup (BackupDate is kept to the second).
                    if (backupStatus != null && backupStatus.Size == fileChanged.Size && fileChanged.LastModyficationTime < backupStatus.BackupDate.AddSeconds(1))
                    {
                        return (false);
                    }

                    // No stored record (a new file), a different size or a later write time all
                    // count as changed.
                    return (true);
                }
            }
            catch (Exception)
            {
                // Any failure gives false, so the file is not reported in this run.
                return (false);
            }
        }

        /// <summary>
        /// Starts at most one run at a time. A call during a run only sets the restart flag, and
        /// with the quota exceeded nothing starts.
        /// </summary>
        protected void Synchronize()
        {
            if (_isSynchronizing)
            {
                _restartSynchronization = true;
                return;
            }
            else if (_isQuotaExceeded)
            {
                return;
            }

            Task.Factory.StartNew(t =>
            {
                _isSynchronizing = true;

                if (_isFirstSynchronization)
                {
                    // The first run after construction waits 60000 ms, one minute, before it reads
                    // settings.
                    Thread.Sleep(60000);
                    _isFirstSynchronization = false;
                }

                // Settings.Sync runs under the lock from GetSettingsLocker, the same lock held
                // when settings are saved in the continuation.
                lock (GetSettingsLocker())
                {
                    Settings.Sync(false);
                }

                // A quota reported during the delay or the sync ends the run before
                // SynchronizationStarted; the continuation still clears _isSynchronizing.
                if (_isQuotaExceeded)
                {
                    return;
                }

                SynchronizationStarted?.Invoke();

                try
                {
                    // Files are scanned before deletions are checked. An exception from either is
                    // logged here, so the task does not fault from it.
                    SynchronizeFiles(Settings.Included, Settings.TempDirectory);

                    SynchronizeDeletedFiles();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Synchronize exception:");
                }
            }, TaskCreationOptions.LongRunning).ContinueWith(t =>
            {
                _isSynchronizing = false;

                // A pending restart comes first: the flag is cleared and a new run starts with no
                // delay, since only the first run sleeps.
                if (_restartSynchronization)
                {
                    _restartSynchronization = false;
                    Synchronize();
                }
                else if (t.IsCompleted)
                {
                    if (_isQuotaExceeded)
                    {
                        return;
                    }

                    // Settings are synced and saved, and the result replaces Settings, only when a
                    // handler is attached to SynchronizationFinished.
                    if (SynchronizationFinished != null)
                    {
                        lock (GetSettingsLocker())
                        {
                            using (UnitOfWork unitOfWork = new UnitOfWork())
                            {
                                ConfigurationService configurationService = new ConfigurationService(unitOfWork);
                                Settings.Sync(true);
                                Settings = configurationService.SaveSettings(Settings);
                            }
                        }

                        SynchronizationFinished();
                    }
                }
            });
        }

        protected void SynchronizeDeletedFiles()
        {
            try
            {
                // Skipped when a restart is pending or the service is stopping. UseKodoAPI picks
                // the REST listing; otherwise the Tsm listing is used only if the server answered
                // the last probe.
                if (_restartSynchronization || !IsRunning)
                {
                    return;
                }

                if (Settings.UseKodoAPI)
                {
                    SynchronizeDeletedKodoFiles();
                }
                else if (_isServerAvailable)
                {
                    SynchronizeDeletedTSMFiles();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "SynchronizeDeletedFiles exception:");
            }
        }

        protected void SynchronizeDeletedKodoFiles()
        {
            using (RestoreRestService restoreService = new RestoreRestService(Settings.KodoServer))
            {
                // Lists every element stored for this device as of now.
                IEnumerable<Element> allFilesInStorage = restoreService.ListAllMobileDir(Settings.DeviceGuid, DateTime.Now);

                foreach (Element element in allFilesInStorage)
                {
                    if (_restartSynchronization)
                    {
                        break;
                    }

                    if (!IsRunning)
                    {
                        return;
                    }

                    // The local path is the filespace, a colon, Hl and DisplayName joined in that
                    // order, with no other separator added.
                    StringBuilder pathBuilder = new StringBuilder();
                    pathBuilder.Append(element.GetFilespace());
                    pathBuilder.Append(":");
                    pathBuilder.Append(element.Hl);
                    pathBuilder.Append(element.DisplayName);
                    string file = pathBuilder.ToString();

                    // Only elements still held on the server whose local file is gone are
                    // reported as deleted.
                    if (!element.Deleted && !FileHelper.FileExists(file, true))
                    {
                        FileSystemChangeDto fileChanged = new FileSystemChangeDto(file, ChangeType.Deleted);
                        FileSystemChanged(fileChanged);
                    }
                }
            }
        }

        protected void SynchronizeDeletedTSMFiles()
        {
            List<TsmObjectDto> allFilesInStorage = null;

            using (TsmListService tsmListService = new TsmListService())
            {
                // The full remote list is fetched and the list service disposed before any file is
                // checked.
                allFilesInStorage = tsmListService.GetAllFilesFromRemoteStorage(true);
            }

            foreach (TsmObjectDto tsmObject in allFilesInStorage)
            {
                // A restart breaks out of the loop and a stop returns; either way no later object
                // is checked.
                if (_restartSynchronization)
                {
                    break;
                }

                if (!IsRunning)
                {
                    return;
                }

                if (!tsmObject.FileExists)
                {
                    FileSystemChangeDto fileChanged = new FileSystemChangeDto(tsmObject.FullNameWithDrive, ChangeType.Deleted);
                    FileSystemChanged(fileChanged);
                }
            }
        }

        protected void SynchronizeFiles(IEnumerable<IncludeExclude> includes, string temporaryDirectory)
        {
            // Rules sharing a Path and a management class merge into one with all their
            // extensions, so each folder is scanned once per class. Subfolders and special
            // directories follow from the Path.
            foreach (IncludeExclude include in
                includes.GroupBy(g => new { g.Path, g.MgmtClass },
                    (key, group) => new IncludeExclude { Path = key.Path, MgmtClass = key.MgmtClass, Extensions = group.SelectMany(g => g.Extensions).ToList() })
                )
            {
                if (_restartSynchronization || _isQuotaExceeded)
                {
                    break;
                }

                if (!IsRunning)
                {
                    return;
                }

                // All files of one merged rule are collected before any is compared, while the
                // scan itself already stops on restart, quota or shutdown.
                List<string> includeFiles = GetIncludedFiles(include).ToList();

                foreach (string filePath in includeFiles)
                {
                    try
                    {
                        if (_restartSynchronization || _isQuotaExceeded || !IsRunning)
                        {
                            break;
                        }

                        // A file found during the scan may be gone by now; it is skipped rather
                        // than reported.
                        if (File.Exists(filePath))
                        {
                            FileInfo fileInfo = new FileInfo(filePath);
                            // The DTO takes the path from DirectoryHelper.GetExactPathName
                            // together with the size and write time that IsFileChanged compares.
                            FileSystemChangeDto fileSystemChange = new FileSystemChangeDto(DirectoryHelper.GetExactPathName(fileInfo.FullName), ChangeType.Changed, temporaryDirectory, include.MgmtClass, fileInfo.Length, fileInfo.LastWriteTime);

                            if (IsFileChanged(fileSystemChange))
                            {
                                FileSystemChanged(fileSystemChange);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private List<string> GetFilespace()
        {
            List<string> fileSpaces = new List<string>();
            try
            {
                using (TsmListService tsmListService = new TsmListService())
                {
                    fileSpaces = tsmListService.GetFileSpaces();
                }
            }
            catch { }
            return fileSpaces;
        }

        #endregion

    }
}
