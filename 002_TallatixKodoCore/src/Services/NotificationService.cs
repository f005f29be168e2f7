/*
 * Keeps one shared queue of notifications for a consumer that polls with a wait of up to 60
 * seconds, and two capped history lists that absorb repeats arriving within ten minutes.
 * SendNotification records history first. A repeat that only refreshes an existing history entry
 * is not queued. Between SetCumulativeFileHistoryNotification and its matching
 * ReleaseCumulativeFileHistoryNotification, FileHistory KodoMessageNotifications are collected
 * instead of queued. When the last release brings the counter to zero, one summary per message
 * type is sent. Both SendNotification and the release take the notification lock before the
 * files-history lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services
{
    public class NotificationService
    {
        /// <summary>
        /// Raised by SendNotification under the notification lock, right after an enqueue;
        /// GetNotification attaches a one-shot handler to it.
        /// </summary>
        protected event Action NotificationReceived;
        /// <summary>
        /// Number of open batching scopes; while it is not zero, file history messages are
        /// collected rather than queued.
        /// </summary>
        private int CumulativeFileHistorySource;
        private static readonly object _FilesHistoryLocker = new object();
        private static readonly object _KodoHistoryLocker = new object();
        private static readonly object _notificationLocker = new object();
        private static readonly object InstanceLock = new object();
        private static NotificationService _instance;
        /// <summary>
        /// Trimming removes the ten oldest entries once a list holds more than 510, so a list is
        /// back to 501 after reaching 511.
        /// </summary>
        private int HistoryLimit = 500;

        private NotificationService()
        {
            Notifications = new Queue<Notification>();
            KodoHistory = new List<NotificationHistory>();
            FilesHistory = new List<NotificationHistory>();
            CumulativeFilesHistory = new List<KodoMessageNotification>();
        }

        /// <summary>
        /// Returns a new instance rather than the shared one, so a test does not share state with
        /// the singleton or with other tests.
        /// </summary>
        public static NotificationService GetNotificationServiceForUnitTest()
        {
            return new NotificationService();
        }

        /// <summary>
        /// Each collection is cleared under its own lock; the batched list and the scope counter
        /// are not touched.
        /// </summary>
        public void ClearNotification()
        {
            lock (_notificationLocker)
            {
                if (Notifications != null)
                    Notifications.Clear();
            }

            lock (_KodoHistoryLocker)
            {
                if (KodoHistory != null)
                    KodoHistory.Clear();
            }

            lock (_FilesHistoryLocker)
            {
                if (FilesHistory != null)
                    FilesHistory.Clear();
            }
        }

        public int GetCountNotificationInQueue()
        {
            return Notifications.Count;
        }

        /// <summary>
        /// Builds a newest-first copy under the lock, so callers can enumerate it while
        /// notifications keep arriving.
        /// </summary>
        public List<NotificationHistory> GetFilesHistoryList()
        {
            lock (_FilesHistoryLocker)
                return FilesHistory.OrderByDescending(h => h.CreationDate).ToList();
        }

        public List<NotificationHistory> GetKodoHistoryList()
        {
            lock (_KodoHistoryLocker)
                return KodoHistory.OrderByDescending(h => h.CreationDate).ToList();
        }

        /// <summary>
        /// Returns a queued notification at once; otherwise blocks up to 60 seconds for the next
        /// send and returns null on timeout or error.
        /// </summary>
        public Notification GetNotification()
        {
            EventWaitHandle wait;
            Notification result = null;
            try
            {
                // Count and Dequeue run under the notification lock that SendNotification holds
                // while enqueuing.
                lock (_notificationLocker)
                    if (Notifications.Count > 0)
                        return Notifications.Dequeue();

                // Manual reset keeps the handle signalled even if Set runs before WaitOne starts.
                wait = new EventWaitHandle(false, EventResetMode.ManualReset);

                // Runs on the sending thread inside SendNotification, under the notification lock
                // and right after the enqueue, so it normally takes the notification that was just
                // sent.
                Action handler = () =>
                {
                    if (Notifications.Count > 0)
                        result = Notifications.Dequeue();
                    wait.Set();
                };

                NotificationReceived += handler;

                // On timeout WaitOne returns false and result stays null.
                wait.WaitOne(60000);

                // Removed under the notification lock, so a sender cannot dequeue into result
                // after it has been returned.
                lock (_notificationLocker)
                {
                    NotificationReceived -= handler;
                    NotificationReceived = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetNotification error");
            }

            return result;
        }

        /// <summary>
        /// Closes one batching scope. Only when the count drops to zero or below are the collected
        /// file messages turned into summary notifications.
        /// </summary>
        public void ReleaseCumulativeFileHistoryNotification()
        {
            // The notification lock is taken first, in the order SendNotification takes both.
            lock (_notificationLocker)
            lock (_FilesHistoryLocker)
            {
                Interlocked.Decrement(ref CumulativeFileHistorySource);

                // For example, after two Set calls the first release leaves 1 and sends nothing;
                // the second leaves 0 and sends the summaries.
                if (CumulativeFileHistorySource <= 0 && CumulativeFilesHistory != null && CumulativeFilesHistory.Count > 0)
                {
                    //notifications for transfer error files
                    var countErrors = CumulativeFilesHistory.Count(e => e.MessageType == KodoMessageType.Error);
                    if (countErrors > 0)
                    {
                        // Picks the culture-specific word form for the count; the error text uses
                        // FileSingular2 where the other summaries use FileSingular.
                        var errorFiles = MessageFormatingHealper.GetWordFormByCurrentCulture(countErrors, Resources.FileSingular2, Resources.FilePlural1, Resources.FilePlural2);
                        var errorMessage = string.Format(Resources.FilesUpdateError, countErrors, errorFiles);
                        // Re-enters SendNotification on the same thread; Monitor locks are
                        // reentrant. As a KodoHistory message it is queued rather than batched,
                        // but it may still be absorbed as a repeat.
                        SendNotification(new KodoMessageNotification(errorMessage, " ", KodoMessageType.Error, NotificationCategory.KodoHistory));
                    }

                    //notifications for transfer files
                    var countTransfer = CumulativeFilesHistory.Count(e => e.MessageType == KodoMessageType.Info);
                    if (countTransfer > 0)
                    {
                        var transferFiles = MessageFormatingHealper.GetWordFormByCurrentCulture(countTransfer, Resources.FileSingular, Resources.FilePlural1, Resources.FilePlural2);
                        var updateMessage = string.Format(Resources.KODOHasUpdatedFiles, countTransfer, transferFiles);
                        SendNotification(new KodoMessageNotification(updateMessage, " ", KodoMessageType.Info, NotificationCategory.KodoHistory));
                    }

                    //notifications for deleted files
                    var countDeleted = CumulativeFilesHistory.Count(e => e.MessageType == KodoMessageType.InfoDeleted);
                    if (countDeleted > 0)
                    {
                        var deletedFiles = MessageFormatingHealper.GetWordFormByCurrentCulture(countDeleted, Resources.FileSingular, Resources.FilePlural1, Resources.FilePlural2);
                        var deletedMessage = string.Format(Resources.KODOHasDeletedFiles, countDeleted, deletedFiles);
                        SendNotification(new KodoMessageNotification(deletedMessage, " ", KodoMessageType.InfoDeleted, NotificationCategory.KodoHistory));
                    }

                    //notifications for uploaded files
                    var countUpload = CumulativeFilesHistory.Count(e => e.MessageType == KodoMessageType.InfoUpload);
                    if (countUpload > 0)
                    {
                        var uploadFiles = MessageFormatingHealper.GetWordFormByCurrentCulture(countUpload, Resources.FileSingular, Resources.FilePlural1, Resources.FilePlural2);
                        var uploadMessage = string.Format(Resources.KODOHasUploadFile, countUpload, uploadFiles);
                        SendNotification(new KodoMessageNotification(uploadMessage, " ", KodoMessageType.InfoUpload, NotificationCategory.KodoHistory));
                    }

                    // Messages of any type other than the four counted above are dropped here
                    // without a summary.
                    CumulativeFilesHistory.Clear();
                    // Resets to zero, which also undoes a negative count left by extra releases.
                    Interlocked.Exchange(ref CumulativeFileHistorySource, 0);
                }
            }
        }

        public void SendNotification(Notification notification)
        {
            lock (_notificationLocker)
            {
                // True means an existing history entry was refreshed, and the notification is
                // neither queued nor delivered.
                if (EnqueueNotificationsHistory(notification))
                    return;

                // Queued when the message is not FileHistory, no batching scope is open, or it is
                // not a KodoMessageNotification; otherwise it is kept for the batch summary.
                if (notification.NotificationCategory != NotificationCategory.FileHistory
                    || CumulativeFileHistorySource == 0
                    || !(notification is KodoMessageNotification))
                {
                    Notifications.Enqueue(notification);

                    // The handler runs synchronously, while this thread still holds the
                    // notification lock.
                    if (NotificationReceived != null)
                        NotificationReceived();
                }
                else
                {
                    lock (_FilesHistoryLocker)
                    {
                        var kodoHistoryNotification = notification as KodoMessageNotification;
                        if (kodoHistoryNotification != null)
                            CumulativeFilesHistory.Add(kodoHistoryNotification);
                    }
                }
            }
        }


        /// <summary>
        /// Opens one batching scope. Calls may nest, and each needs a matching release. It also
        /// recreates the batch list if it is null.
        /// </summary>
        public void SetCumulativeFileHistoryNotification()
        {
            lock (_FilesHistoryLocker)
            {
                if (CumulativeFilesHistory == null)
                    CumulativeFilesHistory = new List<KodoMessageNotification>();

                Interlocked.Increment(ref CumulativeFileHistorySource);

            }
        }

        /// <summary>
        /// Returns true only when the notification is a repeat folded into an existing history
        /// entry. Otherwise it adds a history entry for KodoHistory or FileHistory and returns
        /// false.
        /// </summary>
        protected bool EnqueueNotificationsHistory(Notification notification)
        {
            switch (notification.NotificationCategory)
            {
                case NotificationCategory.None:
                    return false;
                case NotificationCategory.KodoHistory:

                    lock (_KodoHistoryLocker)
                    {
                        // Only KodoHistory honours EliminateDuplicate; FileHistory always checks
                        // for repeats.
                        if (notification.EliminateDuplicate)
                        {
                            // Matching uses NotificationHistory.Equals, and the newest matching
                            // entry is the one compared.
                            var oldNotificationHistory = KodoHistory.Where(n => n.Equals(notification.ToNotificationHistory()))
                                                                                    .OrderByDescending(e => e.CreationDate).FirstOrDefault();

                            if (oldNotificationHistory != null)
                            {
                                // Error repeats are always merged within the window; others only
                                // when UpdateLastNotification returns true.
                                if (oldNotificationHistory.MessageType == KodoMessageType.Error || notification.UpdateLastNotification())
                                {
                                    // For example, with an entry at 12:00 and a repeat at 12:07
                                    // the gap is 7 minutes, so the entry moves to 12:07. A repeat
                                    // at 12:12 is measured from 12:07, so merging continues while
                                    // each gap stays under ten minutes.
                                    var timeSpan = notification.CreationDate - oldNotificationHistory.CreationDate;
                                    if (timeSpan.TotalMinutes < 10)
                                    {
                                        oldNotificationHistory.CreationDate = notification.CreationDate;
                                        return true;
                                    }
                                }
                            }
                        }

                        KodoHistory.Add(notification.ToNotificationHistory());
                        if (KodoHistory.Count - HistoryLimit > 10)
                            KodoHistory.RemoveRange(0, 10);
                    }
                    return false;

                case NotificationCategory.FileHistory:

                    lock (_FilesHistoryLocker)
                    {
                        var oldNotificationHistory = FilesHistory.Where(n => n.Equals(notification.ToNotificationHistory()))
                                                                                 .OrderByDescending(e => e.CreationDate).FirstOrDefault();

                        if (oldNotificationHistory != null)
                        {
                            if (oldNotificationHistory.MessageType == KodoMessageType.Error || notification.UpdateLastNotification())
                            {
                                var timeSpan = notification.CreationDate - oldNotificationHistory.CreationDate;
                                if (timeSpan.TotalMinutes < 10)
                                {
                                    oldNotificationHistory.CreationDate = notification.CreationDate;
                                    return true;
                                }
                            }
                        }

                        FilesHistory.Add(notification.ToNotificationHistory());

                        if (FilesHistory.Count - HistoryLimit > 10)
                            FilesHistory.RemoveRange(0, 10);

                        return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Double-checked creation under InstanceLock, so threads reaching it first at the same
        /// time share one instance.
        /// </summary>
        public static NotificationService Instance
        {
            get
            {
                if (_instance == null)
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                            _instance = new NotificationService();
                    }

                return _instance;
            }
        }

        /// <summary>
        /// Replaced only by the constructor and by SetCumulativeFileHistoryNotification when null,
        /// both under the locks described above.
        /// </summary>
        protected List<KodoMessageNotification> CumulativeFilesHistory { get; private set; }

        protected List<NotificationHistory> FilesHistory { get; private set; }

        protected List<NotificationHistory> KodoHistory { get; private set; }

        protected Queue<Notification> Notifications { get; private set; }
    }
}
