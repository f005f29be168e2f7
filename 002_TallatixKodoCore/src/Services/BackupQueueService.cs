/*
 * Moves file changes through two stages. A staging loop takes changes from a list that can be fed
 * at either end and copies each one to temporary storage, running up to three tasks at a time;
 * changes that are copied go onto a FIFO upload queue. An upload loop sends queued files to remote
 * storage, with at most MaxSessions tasks at once, and re-queues any file whose send fails. Both
 * loops run on their own threads, which ConfigurationChanged starts once licence and auto-login
 * allow, and they sleep on auto-reset events that enqueue, quota, network and task-completion
 * calls set. After each task, NotifyBackupDone checks whether all queues and sessions are empty,
 * reports the finished backup and releases the wait in FileSynchronizationCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Infrastructure.Networking;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;

namespace Tallatix.Kodo.Core.Services
{
    public class BackupQueueService : LogService, IDisposable, IBackupQueueService
    {
        #region Other members

        /// <summary>
        /// Raised by FileSynchronizationCompleted once the queues have drained; with no subscriber
        /// that method returns at once.
        /// </summary>
        public event Action BackupCompleted;

        #endregion

        #region Private members

        /// <summary>
        /// These lock objects are static, so every instance shares them: this one guards the
        /// one-second throttle in NotifyBackupDone.
        /// </summary>
        private readonly static object _lockerLastBackup = new object();
        /// <summary>
        /// Guards the staging loop's count of running staging tasks.
        /// </summary>
        private readonly static object _lockerPreProcessing = new object();
        /// <summary>
        /// Guards BackupSessions, and also the startup reload of temporary files.
        /// </summary>
        private readonly static object _lockerProcessing = new object();

        private bool _isEmailSynchronizationRunning;
        private bool _isQuotaExceeded;
        private bool _isServerAvailable;
        private bool _isStarted;
        /// <summary>
        /// Cap on concurrent staging tasks, checked by OnPreProcessing against its running-task
        /// counter.
        /// </summary>
        private int _numberOfAvailableFileComparingThreads;
        private Thread _preProcessingThread;
        private Thread _processingThread;

        /// <summary>
        /// Starts at construction time, so a NotifyBackupDone within the first second after
        /// construction returns without reporting.
        /// </summary>
        private DateTime lastBackup = DateTime.Now;

        /// <summary>
        /// FileSynchronizationCompleted replaces this handle on each call; NotifyBackupDone sets it
        /// when a completed backup is reported.
        /// </summary>
        private AutoResetEvent _waitHandleBackupDone;
        private AutoResetEvent _waitHandlePreProcessing;
        private AutoResetEvent _waitHandleProcessing;

        /// <summary>
        /// Maps each file being uploaded to its upload task; the count is checked against
        /// MaxSessions and must be zero before a backup counts as done.
        /// </summary>
        protected Dictionary<FileSystemChangeDto, Task<bool>> BackupSessions { get; private set; }
        /// <summary>
        /// A linked list so that EnqueueFile can put urgent changes at the front and others at the
        /// back.
        /// </summary>
        protected LinkedList<FileSystemChangeDto> PreProcessingQueue { get; private set; }
        /// <summary>
        /// Files already in temporary storage that wait for upload; failed uploads go back in at
        /// the end.
        /// </summary>
        protected Queue<FileSystemChangeDto> ProcessingQueue { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The threads created here are never started; ConfigurationChanged replaces them with new
        /// Normal-priority threads before it starts any. All events begin unsignalled.
        /// </summary>
        internal BackupQueueService()
        {
            _numberOfAvailableFileComparingThreads = 3;
            _isQuotaExceeded = false;
            _isServerAvailable = false;
            _isStarted = false;
            _isEmailSynchronizationRunning = false;

            PreProcessingQueue = new LinkedList<FileSystemChangeDto>();
            BackupSessions = new Dictionary<FileSystemChangeDto, Task<bool>>();
            ProcessingQueue = new Queue<FileSystemChangeDto>();

            _waitHandleProcessing = new AutoResetEvent(false);
            _waitHandlePreProcessing = new AutoResetEvent(false);
            _waitHandleBackupDone = new AutoResetEvent(false);

            _processingThread = new Thread(OnProcessing);
            _processingThread.Priority = ThreadPriority.BelowNormal;
            _preProcessingThread = new Thread(OnPreProcessing);
            _preProcessingThread.Priority = ThreadPriority.BelowNormal;
        }

        #endregion

        #region IBackupQueueService interface implementation

        /// <summary>
        /// Each call re-checks licence and auto-login. On the first passing call it reloads pending
        /// temporary files and starts both loops. Every passing call pings the server and wakes the
        /// upload loop. A failing call aborts the loops.
        /// </summary>
        public void ConfigurationChanged()
        {
            if (GlobalService.Settings.ValidLicence && GlobalService.Settings.AutoLoginEnable)
            {
                #region starting service - executing only once

                // The startup block runs only while _isStarted is false. It fills the upload queue
                // from temporary files of type Backup before the threads start, so the upload loop
                // finds them on its first pass.
                if (!_isStarted)
                {
                    _isStarted = true;
                    lock (_lockerProcessing)
                    {
                        using (var unitOfWork = new UnitOfWork())
                        {
                            var backupService = new BackupService(unitOfWork);
                            foreach (var temporaryBackupFile in backupService.GetTemporaryBackupFiles()
                                                                   .Where(t => t.TempFileType == FileType.Backup)
                                                                   .Select(
                                                                       t =>
                                                                           Mapper
                                                                               .Map
                                                                               <TemporaryBackupFile,
                                                                                   FileSystemChangeDto>(t, true)))
                            {
                                // A path too long for the remote store is not queued. The stored
                                // temporary record is found again by Hl and Ll so that the stored
                                // entity, not the mapped DTO, is deleted.
                                if (temporaryBackupFile.IsPathToLongForTSM())
                                {
                                    var backup =
                                        backupService.GetTemporaryBackupFiles()
                                                     .First(f => f.Hl == temporaryBackupFile.Hl && f.Ll == temporaryBackupFile.Ll);
                                    if (backup != null)
                                        backupService.DeleteTemporaryBackupFile(backup);
                                    continue;
                                }
                                
                                ProcessingQueue.Enqueue(temporaryBackupFile);
                                // TempDirHelper is told about each temporary file that is queued
                                // again.
                                TempDirHelper.AfterAddFileToTemp(temporaryBackupFile.TemporaryFileName);
                            }
                        }
                    }
                    // New Thread objects are made here because a thread cannot be started twice,
                    // so a restart after the else branch below gets fresh threads.
                    _preProcessingThread = new Thread(OnPreProcessing);
                    _preProcessingThread.Priority = ThreadPriority.Normal;
                    _preProcessingThread.Start();

                    _processingThread = new Thread(OnProcessing);
                    _processingThread.Priority = ThreadPriority.Normal;
                    _processingThread.Start();

                    Log.Information("Backup queue has started.");
                    // Leftover files in local storage are cleared in the background, using their
                    // own unit of work, so startup does not wait for it.
                    Task.Factory.StartNew(() =>
                    {
                        using (var unitOfWork = new UnitOfWork())
                        {
                            var backupService = new BackupService(unitOfWork);
                            backupService.DeleteFromLocalStorageZombieFiles();
                        }
                    });
                }

                #endregion

                #region Checking if server is available

                // The server is pinged on every passing call. If it cannot be reached, the global
                // flag is cleared and a background loop retries once a minute.
                _isServerAvailable = NetworkPing.IsHostAvailable(GlobalService.Settings.Server,
                                                                 GlobalService.Settings.Port,
                                                                 GlobalService.Settings.UseVpn);
                if (!_isServerAvailable)
                {
                    GlobalService.IsTSMServerAvailable = false;
                    Log.Error(Resources.TSMServerNotAvailable);
                    Task.Factory.StartNew(() => { TryReconnectToServer(); });
                }
                #endregion

                // Wakes the upload loop so it checks the queue again under the new settings.
                _waitHandleProcessing.Set();
            }
            else
            {
                Log.Error("ConfigurationChanged: License is not valid or autologin is not enabled.");
                SendLogs();
                // Aborting both loops and clearing _isStarted means a later valid configuration
                // reloads temporary files and starts new threads.
                if (_isStarted)
                {
                    if (_processingThread.IsAlive)
                        _processingThread.Abort();
                    if (_preProcessingThread.IsAlive)
                        _preProcessingThread.Abort();
                    _isStarted = false;
                }
            }
        }

        /// <summary>
        /// Stops both loops by aborting their threads, then closes the staging and upload handles.
        /// </summary>
        public void Dispose()
        {
            if (_processingThread.IsAlive)
                _processingThread.Abort();
            if (_preProcessingThread.IsAlive)
                _preProcessingThread.Abort();
            _waitHandleProcessing.Close();
            _waitHandlePreProcessing.Close();
        }

        public void EmailSynchronizationCompleted()
        {
            _isEmailSynchronizationRunning = false;
        }

        public void EmailSynchronizationStarted()
        {
            _isEmailSynchronizationRunning = true;
        }

        /// <summary>
        /// A change is dropped only when the quota flag is set and GlobalService.IsRunning is
        /// false. Otherwise it is added under the list lock, at the front when processFirst is
        /// true, and the staging loop is woken.
        /// </summary>
        public void EnqueueFile(FileSystemChangeDto fileSystemChange, bool processFirst)
        {
            if (_isQuotaExceeded && !GlobalService.IsRunning)
            {
                Log.Information("Quota is exceeded");
                return;
            }
            try
            {
                lock (PreProcessingQueue)
                {
                    if (processFirst)
                        PreProcessingQueue.AddFirst(fileSystemChange);
                    else
                        PreProcessingQueue.AddLast(fileSystemChange);                    
                }
                _waitHandlePreProcessing.Set();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "error on enqueuing file {file}:", fileSystemChange.FullName);
                SendLogs();
            }
        }

        public void FileSynchronizationCompleted()
        {
            if (BackupCompleted != null)
            {
                // A fresh handle is created on each call, so a Set left over from an earlier
                // backup cannot release this wait early. The wait only returns once
                // NotifyBackupDone reaches its Set; this thread checks again every minute, in case
                // nothing more is queued to make that call.
                _waitHandleBackupDone = new AutoResetEvent(false); // Auto-reset controller

                // The first check runs two seconds after the call and then again each time the
                // one-minute wait times out. The caller stays blocked until a check gets through
                // to its Set.
                Thread.Sleep(2000);
                NotifyBackupDone();
                
                while (!_waitHandleBackupDone.WaitOne(60000)) // Wait for file queue to be processed
                    NotifyBackupDone();

                // Raised on the thread that called FileSynchronizationCompleted, after the wait
                // has been released.
                BackupCompleted();
            }
        }

        /// <summary>
        /// On a network-up signal the server is pinged, and only a reply sets the global flag and
        /// wakes the upload loop. On a network-down signal only the local flag is cleared, and the
        /// global flag stays as it was.
        /// </summary>
        public void NetworkAvailabilityChanged(bool isAvailable)
        {
            if (isAvailable)
            {
                _isServerAvailable = NetworkPing.IsHostAvailable(GlobalService.Settings.Server,
                                                                 GlobalService.Settings.Port,
                                                                 GlobalService.Settings.UseVpn);
                if (_isServerAvailable)
                {
                    GlobalService.IsTSMServerAvailable = true;
                    _waitHandleProcessing.Set();
                }
            }
            else
            {
                _isServerAvailable = false;
            }
        }

        public void QuotaExceeded(bool isExceeded)
        {
            // Setting the flag wakes nothing; each loop sees it on its next pass and then waits.
            _isQuotaExceeded = isExceeded;
            // Clearing the quota flag wakes the upload loop and the staging loop.
            if (!isExceeded)
            {
                _waitHandleProcessing.Set();
                _waitHandlePreProcessing.Set();
            }
        }

        /// <summary>
        /// Threshold notifications have no effect on the queues.
        /// </summary>
        public void ThresholdExceeded(bool isExceeded)
        {
            // do nothing
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Reports a finished backup only when the server is marked reachable, no uploads are
        /// running, all three queues are empty, sending is not paused, TempDirHelper reports no
        /// missed files, and IsInSync is true.
        /// </summary>
        protected void NotifyBackupDone()
        {
            // Notify when processing is done and we haven't used all sessions 
            if (GlobalService.IsTSMServerAvailable &&
                BackupSessions.Count == 0 && ProcessingQueue.Count == 0 && PreProcessingQueue.Count == 0
                && !GlobalService.IsSendingPaused && TempDirHelper.GetMissedFilesCount() == 0)
            {
                if (GlobalService.Settings.IsInSync != null)
                    if ((bool)GlobalService.Settings.IsInSync)
                    {
                        // Several finishing tasks can call this at almost the same moment. For
                        // example, calls at 10:00:00.2 and 10:00:00.9 are 0.7 s apart, under one
                        // second, so the second one returns without reporting again.
                        DateTime dateTime = DateTime.Now;
                        lock (_lockerLastBackup)
                        {
                            //Resolves signalling backup end multiple times from different threads
                            if (dateTime.Ticks - lastBackup.Ticks < TimeSpan.TicksPerSecond) // 1s
                                return;
                            lastBackup = DateTime.Now;
                        }
                        // The device service is told about the backup with the client credentials.
                        // The time is then recorded before the done handle is set.
                        var devicesService = new DevicesService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId,
                                                    GlobalService.Settings.ClientSecret);
                        devicesService.TsmBackupDone();
                        GlobalService.Settings.LastBackupDone = dateTime;

                        // Notify later to avoid dead lock - in case of backup wait for event by the thread waiting for notification
                        lastBackup = dateTime;
                        _waitHandleBackupDone.Set();
                        GlobalService.CurrentProtectionState = ProtectionState.Protected;
                    }
            }
        }

        /// <summary>
        /// Runs on its own thread while GlobalService.IsRunning is true. It takes changes from the
        /// front of the staging list and hands each one to a task that copies it to temporary
        /// storage.
        /// </summary>
        protected void OnPreProcessing()
        {
            // The count of running staging tasks; the tasks capture it and change it under
            // _lockerPreProcessing.
            var numberOfThreadsInUse = 0;
            while (GlobalService.IsRunning)
            {
                // While the list is empty or the quota is exceeded, the loop sleeps until an
                // enqueue, a quota release or a finishing task sets the handle.
                if (PreProcessingQueue.Count == 0 || _isQuotaExceeded)
                {
                    _waitHandlePreProcessing.WaitOne();
                }
                else
                {
                    #region Creating file read task

                    bool startNewThreadForReadingFile = false;
                    // Reserves a task slot. With a cap of 3 and three tasks running, the fourth
                    // pass finds no slot and waits until a task frees one and sets the handle.
                    lock (_lockerPreProcessing)
                        if (numberOfThreadsInUse < _numberOfAvailableFileComparingThreads)
                        {
                            numberOfThreadsInUse++;
                            startNewThreadForReadingFile = true;
                        }

                    if (startNewThreadForReadingFile)
                    {
                        // Taking from the front means changes added with processFirst are staged
                        // next.
                        FileSystemChangeDto fileSystemChanged = null;
                        lock (PreProcessingQueue)
                        {
                            fileSystemChanged = PreProcessingQueue.First.Value;
                            PreProcessingQueue.RemoveFirst();
                        }
                        Task.Factory.StartNew(() =>
                        {
                            using (var unitOfWork = new UnitOfWork())
                            {
                                var backupService = new BackupService(unitOfWork);
                                // Only a change that is copied to temporary storage is queued for
                                // upload; when the copy returns false, this loop does not queue
                                // the change again.
                                if (backupService.TrySendToTemporaryStorage(fileSystemChanged))
                                {
                                    lock (ProcessingQueue)
                                        ProcessingQueue.Enqueue(fileSystemChanged);
                                     _waitHandleProcessing.Set();
                                }
                                // Called whether or not the copy worked, so the last staged change
                                // can still complete the backup.
                                NotifyBackupDone();
                            }

                            // Frees the slot and wakes the loop, which may be waiting for a slot
                            // or for more work.
                            lock (_lockerPreProcessing)
                            {
                                numberOfThreadsInUse--;
                                _waitHandlePreProcessing.Set();
                            }
                        });
                    }
                    else
                    {
                        _waitHandlePreProcessing.WaitOne(); // no more available threads for file reading
                    }

                    #endregion
                }
            }
        }
        

        /// <summary>
        /// Runs on its own thread while GlobalService.IsRunning is true. It starts one upload task
        /// per queued file while sessions are free, and sleeps on the handle otherwise.
        /// </summary>
        protected void OnProcessing()
        {
            var processed = false;
            // Becomes false when an upload returns false; the loop then sleeps for a minute before
            // it tries again.
            var isTsmAvailable = true;
            while (GlobalService.IsRunning)
            {
                if (isTsmAvailable && !GlobalService.IsSendingPaused)
                {
                    // Work is ready only when the queue has items, the quota is not exceeded and
                    // the server was last seen reachable.
                    lock (ProcessingQueue)
                        processed = ProcessingQueue.Count > 0 && !_isQuotaExceeded && _isServerAvailable;
                    if (processed)
                    {
                        bool maxSessionReached;
                        // When MaxSessions uploads are already running, the loop waits until a
                        // finishing upload sets the handle.
                        lock (_lockerProcessing)
                            maxSessionReached = BackupSessions.Count >= GlobalService.Settings.MaxSessions;
                        if (!maxSessionReached)
                        {
                            FileSystemChangeDto fileChanged;
                            // The server is pinged again before each upload.
                            processed = NetworkPing.IsHostAvailable(GlobalService.Settings.Server, GlobalService.Settings.Port,
                                                                    GlobalService.Settings.UseVpn);
                            if (processed)
                            {
                                fileChanged = null;
                                lock (ProcessingQueue)
                                {
                                    if (ProcessingQueue.Count > 0)
                                        fileChanged = ProcessingQueue.Dequeue();
                                    else
                                        continue;
                                }
                                // The task's result is the bool from TrySendToRemoteStorage, which
                                // the continuation reads.
                                var backupTask = Task.Factory.StartNew(() =>
                                {
                                    using (var unitOfWork = new UnitOfWork())
                                    {
                                        var backupService = new BackupService(unitOfWork);
                                        return backupService.TrySendToRemoteStorage(fileChanged);
                                    }
                                });
                                // The session is added before the continuation is attached, so
                                // the continuation always finds the entry it removes.
                                lock (_lockerProcessing)
                                    BackupSessions.Add(fileChanged, backupTask);
                                backupTask.ContinueWith(result =>
                                {
                                    // A failed upload puts the file back at the end of the queue
                                    // and stops uploads for a minute.
                                    if (!result.Result)
                                    {
                                        lock (ProcessingQueue)
                                            ProcessingQueue.Enqueue(fileChanged);
                                        isTsmAvailable = false;
                                    }
                                    // Removing the session and setting the handle under the same
                                    // lock wakes a loop that was waiting for a free session.
                                    lock (_lockerProcessing)
                                    {
                                        BackupSessions.Remove(fileChanged);
                                        _waitHandleProcessing.Set();
                                    }

                                    // Checks after every upload, so the last one to finish can
                                    // mark the backup done.
                                    NotifyBackupDone();
                                });
                            }
                        }
                        else
                        {
                            _waitHandleProcessing.WaitOne();
                        }
                    }
                    else
                    {
                        _waitHandleProcessing.WaitOne();
                    }
                }
                else
                {
                    Thread.Sleep(60000);
                    isTsmAvailable = true;
                }
            }
        }

        /// <summary>
        /// Pings once a minute until the server answers and logs each failure. On success it sets
        /// the global flag and wakes the upload loop. It also stops as soon as another path sets
        /// _isServerAvailable.
        /// </summary>
        protected void TryReconnectToServer()
        {
            while (!_isServerAvailable)
            {
                Thread.Sleep(60000); // execute every minute
                _isServerAvailable = NetworkPing.IsHostAvailable(GlobalService.Settings.Server, GlobalService.Settings.Port,
                                                                 GlobalService.Settings.UseVpn);
                if (_isServerAvailable)
                {
                    GlobalService.IsTSMServerAvailable = true;
                    _waitHandleProcessing.Set();
                }
                else
                {
                    Log.Error(Resources.TSMServerNotAvailable);
                }
            }
        }

        #endregion
    }
}
