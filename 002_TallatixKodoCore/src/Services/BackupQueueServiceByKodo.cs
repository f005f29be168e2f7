/*
 * Runs a two-stage backup pipeline for file changes. Callers add changes to a pre-processing list,
 * and a dedicated thread hands each one to a worker task that copies it to temporary storage, with
 * at most three running at once; copies that succeed move into a processing queue. A second thread
 * takes items from that queue and starts remote upload tasks, up to the configured session limit,
 * and tracks each one in a dictionary keyed by its change. Both threads sleep on auto-reset events
 * that are set by producers, by finishing tasks and by quota changes. ConfigurationChanged starts
 * the threads, and NotifyBackupDone reports completion once every queue and session is empty.
 */
namespace Tallatix.Kodo.Core.Services
{
    using Enums;
    using Infrastructure.Helpers;
    using Infrastructure.Mapping;
    using Model;
    using Model.Storage;
    using Remote;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Dto;

    public class BackupQueueServiceByKodo : LogService, IDisposable, IBackupQueueService
    {
        /// <summary>
        /// Guards the one-second throttle on lastBackup in NotifyBackupDone. It is static, so every
        /// instance shares it.
        /// </summary>
        private static readonly object _lockerLastBackup = new object();

        /// <summary>
        /// Guards the count of running pre-processing workers in OnPreProcessing.
        /// </summary>
        private static readonly object _lockerPreProcessing = new object();
        /// <summary>
        /// Guards BackupSessions and the reload of pending temporary files during startup.
        /// </summary>
        private static readonly object _lockerProcessing = new object();

        private bool _isEmailSynchronizationRunning;
        private bool _isQuotaExceeded;
        private bool _isStarted;
        /// <summary>
        /// Caps how many temporary-storage copy tasks OnPreProcessing runs at once.
        /// </summary>
        private int _numberOfAvailableFileComparingThreads;
        private Thread _preProcessingThread;
        private Thread _processingThread;
        /// <summary>
        /// Released by NotifyBackupDone. FileSynchronizationCompleted waits on it, and that method
        /// replaces it before each wait.
        /// </summary>
        private AutoResetEvent _waitHandleBackupDone;
        private AutoResetEvent _waitHandlePreProcessing;
        private AutoResetEvent _waitHandleProcessing;
        /// <summary>
        /// Its token is passed to every upload task that OnProcessing starts.
        /// </summary>
        private CancellationTokenSource TokenSource;

        /// <summary>
        /// Time of the last reported backup. NotifyBackupDone uses it to suppress reports that come
        /// less than a second apart.
        /// </summary>
        private DateTime lastBackup = DateTime.Now;

        /// <summary>
        /// Creates the queues and unsignaled events, and creates both threads without starting
        /// them. ConfigurationChanged replaces the threads before it starts them, and Dispose can
        /// still call IsAlive on these unstarted ones.
        /// </summary>
        internal BackupQueueServiceByKodo()
        {
            _numberOfAvailableFileComparingThreads = 3;
            _isQuotaExceeded = false;
            _isStarted = false;
            _isEmailSynchronizationRunning = false;
            TokenSource = new CancellationTokenSource();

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

        public event Action BackupCompleted;

        /// <summary>
        /// With a valid licence and auto-login on, the first call reloads pending work and starts
        /// both threads. Every such call also schedules zombie-file cleanup and wakes the
        /// processing loop. Otherwise the call logs the reason and stops the threads if they are
        /// running.
        /// </summary>
        public void ConfigurationChanged()
        {
            if (GlobalService.Settings.ValidLicence && GlobalService.Settings.AutoLoginEnable)
            {
                if (!_isStarted)
                {
                    _isStarted = true;
                    lock (_lockerProcessing)
                    {
                        using (var unitOfWork = new UnitOfWork())
                        {
                            var backupServiceByKodo = new BackupServiceByKodo(unitOfWork);
                            // Backup-type temporary records are already in temporary storage, so
                            // they go straight into ProcessingQueue and skip pre-processing.
                            foreach (var fileSystemChanged in backupServiceByKodo.GetTemporaryBackupFiles()
                                .Where(t => t.TempFileType == FileType.Backup)
                                .Select(t => t.Map<TemporaryBackupFile, FileSystemChangeDto>(true)))
                            {
                                // A path too long for TSM is not queued. Its temporary record is
                                // found again by its Hl/Ll pair and deleted.
                                if (fileSystemChanged.IsPathToLongForTSM())
                                {
                                    var temporaryBackupFile = backupServiceByKodo.GetTemporaryBackupFiles().First(f =>  f.Hl == fileSystemChanged.Hl && f.Ll == fileSystemChanged.Ll);
                                    if(temporaryBackupFile != null)
                                        backupServiceByKodo.DeleteTemporaryBackupFile(temporaryBackupFile);
                                }
                                else
                                {
                                    ProcessingQueue.Enqueue(fileSystemChanged);
                                    TempDirHelper.AfterAddFileToTemp(fileSystemChanged.TemporaryFileName);
                                }
                            }
                        }
                    }
                    // New Thread objects are created because a thread cannot be started twice.
                    // These run at Normal priority, unlike the BelowNormal ones from the
                    // constructor.
                    _preProcessingThread = new Thread(OnPreProcessing);
                    _preProcessingThread.Priority = ThreadPriority.Normal;
                    _preProcessingThread.Start();
                    _processingThread = new Thread(OnProcessing);
                    _processingThread.Priority = ThreadPriority.Normal;
                    _processingThread.Start();
                    Log.Information("Backup queue has started.");
                }
                // Cleanup runs on its own task with its own UnitOfWork so that this call returns
                // without waiting for it.
                Task.Factory.StartNew(() =>
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var backupServiceByKodo = new BackupServiceByKodo(unitOfWork);
                        backupServiceByKodo.DeleteFromLocalStorageZombieFiles();
                    }
                });
                // Wakes the processing loop so it picks up any reloaded items.
                _waitHandleProcessing.Set();
            }
            else
            {
                Log.Error("ConfigurationChanged: License is not valid or autologin is not enabled.");
                SendLogs();
                // Resetting _isStarted lets the next valid configuration start fresh threads.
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
        /// Holds one entry per upload in flight, keyed by its change; OnProcessing compares its
        /// Count with MaxSessions. Because Add rejects duplicate keys, a change object can be in at
        /// most one session at a time.
        /// </summary>
        protected Dictionary<FileSystemChangeDto, Task<bool>> BackupSessions { get; private set; }

        /// <summary>
        /// Aborts whichever threads are alive and closes the processing and pre-processing events.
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
        /// The change is dropped when the quota is exceeded and GlobalService is not running.
        /// processFirst puts it at the head, so the pre-processing loop takes it next; the Set
        /// wakes that loop if it is waiting.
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

        /// <summary>
        /// Does nothing unless BackupCompleted has subscribers. Otherwise it blocks the caller
        /// until a completion notice is sent and then raises the event on this thread.
        /// </summary>
        public void FileSynchronizationCompleted()
        {
            if (BackupCompleted != null)
            {
                // A fresh event keeps an earlier Set from releasing this wait. The wait ends when
                // some NotifyBackupDone call passes all its conditions, which may happen on a
                // pre-processing or upload continuation thread, or on this one, which checks again
                // every minute in case nothing more is queued.
                _waitHandleBackupDone = new AutoResetEvent(false);
                Thread.Sleep(2000);
                NotifyBackupDone();
                while (!_waitHandleBackupDone.WaitOne(60000))
                    NotifyBackupDone();
                BackupCompleted();
            }
        }

        public void NetworkAvailabilityChanged(bool isAvailable)
        {
        }

        public void QuotaExceeded(bool isExceeded)
        {
            // Clearing the quota wakes the processing and pre-processing loops.
            _isQuotaExceeded = isExceeded;
            if (!isExceeded)
            {
                _waitHandleProcessing.Set();
                _waitHandlePreProcessing.Set();
            }
        }

        public void ThresholdExceeded(bool isExceeded)
        {
        }

        /// <summary>
        /// A linked list so that items can be added at either end. Code locks the list itself to
        /// add or remove items.
        /// </summary>
        protected LinkedList<FileSystemChangeDto> PreProcessingQueue { get; private set; }

        /// <summary>
        /// FIFO of changes already in temporary storage that wait for upload. Code locks the queue
        /// itself to add or remove items.
        /// </summary>
        protected Queue<FileSystemChangeDto> ProcessingQueue { get; private set; }

        /// <summary>
        /// Reports a finished backup only when the server is reachable, sending is not paused,
        /// every queue and session is empty, TempDirHelper reports no missed files and IsInSync is
        /// true. For example, two qualifying calls 0.4 s apart differ by fewer than 10,000,000
        /// ticks, so the second one returns without reporting.
        /// </summary>
        protected void NotifyBackupDone()
        {
            if (GlobalService.IsKodoServerAvailable && BackupSessions.Count == 0 && ProcessingQueue.Count == 0 && PreProcessingQueue.Count == 0 && !GlobalService.IsSendingPaused && TempDirHelper.GetMissedFilesCount() == 0)
                if (GlobalService.Settings.IsInSync.HasValue)
                    if (GlobalService.Settings.IsInSync.Value)
                    {
                        var dtNow = DateTime.Now;
                        lock (_lockerLastBackup)
                        {
                            if ((dtNow.Ticks - lastBackup.Ticks) < TimeSpan.TicksPerSecond)
                                return;
                            lastBackup = DateTime.Now;
                        }
                        // Tells the server the backup is done, records the time, releases any
                        // FileSynchronizationCompleted wait and marks the state Protected.
                        var devicesService = new DevicesService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
                        devicesService.TsmBackupDone();
                        GlobalService.Settings.LastBackupDone = dtNow;
                        lastBackup = dtNow;
                        _waitHandleBackupDone.Set();
                        GlobalService.CurrentProtectionState = ProtectionState.Protected;
                }
        }

        protected void OnPreProcessing()
        {
            var numberOfThreadsInUse = 0;
            while (GlobalService.IsRunning)
            {
                // Waits when there is nothing to do or the quota is exceeded. EnqueueFile,
                // QuotaExceeded or a finishing worker wakes it.
                if (PreProcessingQueue.Count == 0 ||
                    _isQuotaExceeded)
                    _waitHandlePreProcessing.WaitOne();
                else
                {
                    var canProcessFileChange = false;
                    // Reserves a worker slot. With three workers running, a fourth item waits
                    // until one worker frees its slot and sets the event.
                    lock (_lockerPreProcessing)
                        if (numberOfThreadsInUse < _numberOfAvailableFileComparingThreads)
                        {
                            numberOfThreadsInUse++;
                            canProcessFileChange = true;
                        }
                    if (canProcessFileChange)
                    {
                        FileSystemChangeDto fileSystemChanged = null;

                        // Only this thread removes items, and EnqueueFile only adds them, so the
                        // non-empty check above still holds here.
                        lock (PreProcessingQueue)
                        {
                            fileSystemChanged = PreProcessingQueue.First.Value;
                            PreProcessingQueue.RemoveFirst();
                        }
                        // The worker copies the change to temporary storage, and only a successful
                        // copy moves on to upload. A copy that fails is not queued again here, and
                        // NotifyBackupDone runs either way.
                        Task.Factory.StartNew(() =>
                        {
                            using (var unitOfWork = new UnitOfWork())
                            {
                                var backupServiceByKodo = new BackupServiceByKodo(unitOfWork);
                                if (backupServiceByKodo.TrySendToTemporaryStorage(fileSystemChanged))
                                {
                                    lock (ProcessingQueue)
                                        ProcessingQueue.Enqueue(fileSystemChanged);
                                    _waitHandleProcessing.Set();
                                }
                                NotifyBackupDone();
                            }

                            // Frees the slot and wakes the loop so the next item can take it.
                            lock (_lockerPreProcessing)
                            {
                                numberOfThreadsInUse--;
                                _waitHandlePreProcessing.Set();
                            }
                        });
                    }
                    else
                        _waitHandlePreProcessing.WaitOne();
                }
            }
        }

        /// <summary>
        /// When sending is paused or the server is unreachable, the loop polls every minute instead
        /// of waiting on the event.
        /// </summary>
        protected void OnProcessing()
        {
            bool backupRequired = false;
            while (GlobalService.IsRunning)
            {
                if (!GlobalService.IsSendingPaused)
                {
                    if (GlobalService.IsKodoServerAvailable)
                    {
                        lock (ProcessingQueue)
                        {
                            backupRequired = ProcessingQueue.Count > 0 && !_isQuotaExceeded;
                        }
                        if (backupRequired)
                        {
                            var canSend = false;
                            lock (_lockerProcessing)
                            {
                                // For example, with MaxSessions 4 and four sessions active,
                                // canSend stays false and the loop waits until a continuation
                                // removes a session and sets the event.
                                if (BackupSessions.Count < GlobalService.Settings.MaxSessions)
                                    canSend = true;
                            }
                            if (canSend)
                            {
                                FileSystemChangeDto fileChanged = null;

                                lock (ProcessingQueue)
                                {
                                    // Count is checked again under the lock before Dequeue; if the
                                    // queue is empty, the loop starts over.
                                    if (ProcessingQueue.Count > 0)
                                        fileChanged = ProcessingQueue.Dequeue();
                                    else
                                    {
                                        continue;
                                    }
                                }

                                // Each upload uses its own UnitOfWork. The task's result says
                                // whether the send to remote storage succeeded.
                                var backupSessionTask = Task.Factory.StartNew(() =>
                                        {
                                            using (var unitOfWork = new UnitOfWork())
                                            {
                                                var backupServiceByKodo = new BackupServiceByKodo(unitOfWork);
                                                return backupServiceByKodo.TrySendToRemoteStorage(fileChanged);
                                            }

                                        },
                                        TokenSource.Token);
                                lock (_lockerProcessing)
                                    BackupSessions.Add(fileChanged, backupSessionTask);
                                backupSessionTask.ContinueWith(result =>
                                    {
                                        // A failed upload goes back into the queue after 20
                                        // seconds on a separate task, while its session entry is
                                        // removed at once so the slot is freed for other work.
                                        if (!result.Result)
                                            Task.Factory.StartNew(() =>
                                            {
                                                Thread.Sleep(20000);
                                                lock (ProcessingQueue)
                                                {
                                                    ProcessingQueue.Enqueue(fileChanged);
                                                    _waitHandleProcessing.Set();
                                                }
                                            });
                                        lock (_lockerProcessing)
                                        {
                                            BackupSessions.Remove(fileChanged);
                                            _waitHandleProcessing.Set();
                                        }
                                        // Checks for completion after each upload, whether it
                                        // succeeded or failed.
                                        NotifyBackupDone();
                                    });
                                // Loops straight back so another session can start without
                                // waiting.
                                continue;
                            }
                        }
                        // Woken by a new item, a finished session or the quota being cleared.
                        _waitHandleProcessing.WaitOne();
                        continue;
                    }
                }
                // Reached only when sending is paused or the server is unreachable.
                Thread.Sleep(60000);
            }
        }
    }
}
