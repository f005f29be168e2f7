/*
 * Runs a once-a-day backup of the mail files listed by the backup email setting.
 * ConfigurationChanged arms a timer for the configured time of day, and each tick calls
 * EmailSynchronization on a thread-pool thread. A run collects the listed files and starts a
 * volume shadow backup for the root of each. For every file whose size differs from its stored
 * backup record, it raises FileSystemChanged with a DTO that carries both the live path and the
 * snapshot path. When no file was reported the shadow backup is finalized at once; otherwise it
 * waits for BackupCompleted or Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Serilog;

using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Infrastructure.Networking;
using Tallatix.Kodo.Core.Infrastructure.VolumeShadow;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Tsm;

namespace Tallatix.Kodo.Core.Services
{
    public class EmailSynchronizationService : LogService, IDisposable
    {
        /// <summary>
        /// Static, so runs from all instances in the process are serialized on this one lock.
        /// </summary>
        private static readonly object _synchronizationLocker = new object();
        private BackupEmailSetting _backupEmailSettings;
        /// <summary>
        /// Written from outside through QuotaExceeded and read once at the start of each run.
        /// </summary>
        private bool _isQuotaExceeded;

        private string _temporaryDirectory;
        private Timer _timer;

        /// <summary>
        /// Set for the length of a run, so a tick that finds it set skips the run instead of
        /// waiting on the lock. The outer finally clears it on every exit path.
        /// </summary>
        private bool SynchronizationInProgress;

        internal EmailSynchronizationService() : base()
        {
            _isQuotaExceeded = false;
            // A timer built only from a callback has infinite due time and period, so this one
            // never fires; it stands only until ConfigurationChanged arms or drops it.
            _timer = new Timer(x => EmailSynchronization());
        }

        public event Action EmailSynchronizationCompleted;

        public event Action EmailSynchronizationStarted;

        public event Action<FileSystemChangeDto> FileSystemChanged;

        /// <summary>
        /// Finalizes a shadow backup that a run left open after reporting changed files. Errors are
        /// logged and not rethrown.
        /// </summary>
        public void BackupCompleted()
        {
            try
            {
                VolumeShadowService.Instance.FinalizeBackup();
            }
            catch (Exception e)
            {
                Log.Error(e, "Email BackupCompleted error:");
            }
        }

        public void ConfigurationChanged()
        {
            // Scheduling needs a valid licence, an email setting and auto login. In every other
            // case the timer is disposed and set to null, so no tick can follow.
            if (Settings.ValidLicence && Settings.BackupEmailSetting != null && Settings.AutoLoginEnable)
            {
                // A ClientTypeId above zero is required; otherwise the timer is dropped, just as
                // when the setting is missing.
                if (Settings.BackupEmailSetting.ClientTypeId > 0)
                {
                    // Kept in fields because the timer callback reads them later, outside this
                    // call.
                    _temporaryDirectory = Settings.TempDirectory;
                    _backupEmailSettings = Settings.BackupEmailSetting;
                    // SetUpTimer disposes the previous timer before it replaces _timer.
                    SetUpTimer(Settings.BackupEmailSetting.BackupTime);
                }
                else
                {
                    _timer?.Dispose();
                    _timer = null;
                }
            }
            else
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Also finalizes any shadow backup still left open by a run. Failures are logged, not
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _timer?.Dispose();
                VolumeShadowService.Instance?.FinalizeBackup();
            }
            catch (Exception e)
            {
                Log.Error(e, "EmailSynchronizationService dispose error:");
            }
        }

        public void QuotaExceeded(bool isExceeded)
        {
            _isQuotaExceeded = isExceeded;
        }

        public void ThresholdExceeded(bool isExceeded)
        {
        }

        /// <summary>
        /// A file counts as changed when no record matches its Hl/Ll key or the recorded size
        /// differs. Only the size is compared here. Any exception, such as a database failure,
        /// gives false, so the file is skipped in this run.
        /// </summary>
        protected bool IsFileChanged(FileSystemChangeDto fileChanged)
        {
            try
            {
                using (IUnitOfWork unitOfWork = new UnitOfWork())
                {
                    BackupRepository backupRepository = new BackupRepository(unitOfWork);
                    Model.Storage.BackupFile backupStatus = backupRepository.Get(fileChanged.Hl, fileChanged.Ll);

                    if (backupStatus != null && backupStatus.Size == fileChanged.Size)
                    {
                        return (false);
                    }

                    return (true);
                }
            }
            catch (Exception)
            {
                return (false);
            }
        }

        private void EmailSynchronization()
        {
            try
            {
                if (!SynchronizationInProgress)
                    lock (_synchronizationLocker)
                    {
                        SynchronizationInProgress = true;

                        // The timer fires every 24 hours, and IsDayForBackup decides whether today
                        // runs. _backupEmailSettings is assigned in ConfigurationChanged before
                        // the timer is armed.
                        if (Settings.ValidLicence && _backupEmailSettings.IsDayForBackup() && !IsSendingPaused)
                        {
                            if (_isQuotaExceeded)
                            {
                                Log.Information("Email backup cannot start. Quota is exceeded.");
                                SendLogs();
                                // This return still passes through the outer finally, which clears
                                // SynchronizationInProgress.
                                return;
                            }
                            Log.Information("Email backup process started");

                            IList<FileInfo> paths = new List<FileInfo>();

                            // Entries that FileInfo rejects are dropped silently, so one bad path
                            // does not stop the others.
                            foreach (string emailFile in _backupEmailSettings.GetEmailFiles())
                            {
                                try
                                {
                                    FileInfo fileInfo = new FileInfo(emailFile);
                                    paths.Add(fileInfo);
                                }
                                catch (Exception) { }
                            }

                            // With no usable file, neither event is raised and no shadow backup
                            // starts.
                            if (paths.Count > 0)
                            {
                                int fileChangedCount = 0;

                                try
                                {
                                    EmailSynchronizationStarted?.Invoke();

                                    // Passes one entry per distinct volume root. For example,
                                    // C:\a\x.pst, C:\b\y.pst and D:\z.pst give ["C:\", "D:\"].
                                    VolumeShadowService.Instance
                                    .InitializeBackup(paths
                                    .GroupBy(f => f.Directory.Root.Name)
                                    .Select(i => i.First().Directory.Root.Name)
                                    .ToList());

                                    Log.Information("Vss service created");

                                    foreach (FileInfo file in paths)
                                    {
                                        string snapshotFile = VolumeShadowService.Instance.GetSnapshotPath(file.FullName);
                                        VssFileSystemChangeDto fileSystemChange = new VssFileSystemChangeDto(file.FullName, snapshotFile, _backupEmailSettings.MgmtClass, _temporaryDirectory, _backupEmailSettings.CopyToTemp);

                                        // The DTO passed to the handler points at the snapshot
                                        // copy, and CopyToTemp and the temp directory travel with
                                        // it.
                                        if (IsFileChanged(fileSystemChange))
                                        {
                                            FileSystemChanged(fileSystemChange);
                                            fileChangedCount++;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error(e, "email backup error:");
                                    SendLogs();
                                }
                                finally
                                {
                                    // Reported DTOs refer to snapshot paths, so the snapshots stay
                                    // open when any file was reported. Only a run with nothing to
                                    // report finalizes here.
                                    if (fileChangedCount == 0)
                                    {
                                        VolumeShadowService.Instance.FinalizeBackup();
                                    }

                                    // Raised from finally, so subscribers get Completed after
                                    // Started even when initialization or the loop threw.
                                    EmailSynchronizationCompleted?.Invoke();
                                }
                            }
                        }
                    }
            }
            catch (Exception e)
            {
                Log.Error(e, "out email backup:");
                SendLogs();
            }
            finally
            {
                SynchronizationInProgress = false;
            }
        }

        private void SetUpTimer(DateTime dateTime)
        {
            _timer?.Dispose();
            _timer = new Timer(x => EmailSynchronization());
            // Only the hour and minute of BackupTime count. Example: a backup time of 02:30 at
            // 14:00 gives -11:30, plus 24h = 12:30, so the first tick comes at 02:30 and then
            // every 24 hours. A difference of zero fires immediately.
            var timeSpan = new TimeSpan(dateTime.Hour, dateTime.Minute, 0);
            DateTime now = DateTime.Now;
            TimeSpan naptime = timeSpan - now.TimeOfDay;
            if (naptime < TimeSpan.Zero)
                naptime = naptime.Add(new TimeSpan(24, 0, 0));
            _timer.Change(naptime, new TimeSpan(24, 0, 0));
        }
    }
}
