/*
 * Pulls events from the server named in Settings.KodoServer on a one-minute timer, stores them
 * locally and applies each one. Each tick runs Synchronization, which starts from the date
 * GetLastEventUpdate finds in the local store, fetches pages of up to 200 events and hands each
 * page to EventProcessing. EventProcessing prunes stored events with RemoveUnusedEvent, saves each
 * new or unfinished event, dispatches it by entity type and saves it again with its completed
 * flag. The timer runs only after ConfigurationChanged finds valid settings, and the static
 * _timerlocker keeps a pass and ClearEvent from overlapping.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Tallatix.Kodo.Core.Services
{
    public class EventSynchronizationService : LogService, IDisposable
    {
        /// <summary>
        /// The timer is created stopped, so nothing is fetched until ConfigurationChanged starts
        /// it; Elapsed is then raised on a thread-pool thread every _period milliseconds.
        /// </summary>
        public EventSynchronizationService()
        {
            _timer = new Timer();
            _timer.Interval = _period;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        }

        /// <summary>
        /// Deletes every stored event, committing after each delete. It takes the same lock as
        /// Synchronization, so it waits for a running pass to finish instead of deleting events in
        /// the middle of one.
        /// </summary>
        public void ClearEvent()
        {
            lock (_timerlocker)
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    var eventRepository = new EventRepository(unitOfWork);
                    var events = eventRepository.GetAll().ToList();
                    if (events != null)
                    {
                        foreach (var kodoEvent in events)
                        {
                            eventRepository.DeleteEntity(kodoEvent);
                            unitOfWork.Commit();
                        }
                    }
                }
            }
        }

        public void ConfigurationChanged()
        {
            // This is the only switch for the timer: with invalid settings the ticks stop, and a
            // later call with valid settings resumes them.
            if (GlobalService.Settings.AreKodoSettingsValid())
            {
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }
        /// <summary>
        /// Idispose method
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Get Last Event Update date oad last non complited(non prosced) event date
        /// </summary>
        protected long GetLastEventUpdate()
        {
            // Chooses the start date for the next fetch. It uses the date of the event the
            // repository returns as first uncompleted, so unfinished events are requested again;
            // failing that, the first completed one; with an empty store, three minutes before
            // now. Example: an empty table at 12:00:00 gives the Unix-millisecond value
            // DateTimeHelper returns for 11:57:00.
            using (var unitOfWork = new UnitOfWork())
            {
                var eventRepository = new EventRepository(unitOfWork);
                var firstUncomplited = eventRepository.GetFirstUncomplited();
                if (firstUncomplited != null)
                {
                    return firstUncomplited.Date;
                }

                var firstComplited = eventRepository.GetFirstComplited();
                if (firstComplited != null)
                {
                    return firstComplited.Date;
                }
            }

            return DateTimeHelper.DateTimeToUnixMilisecond(DateTime.Now.AddMinutes(-3));
        }

        protected bool ProtectedObjectEventHandle(EntityEventListRecord kodoEvent)
        {
            try
            {
                if (kodoEvent.Entity is ProtectedObjectDetails item)
                {
                    var context = kodoEvent.Context;
                }
            }
            catch (Exception e)
            {
                // A failure is logged, reported to the user and followed by SendLogs. On every
                // path the method then logs the unknown-type message and returns true, so
                // EventProcessing marks the event completed and does not handle it again.
                Serilog.Log.Error(e, "Protected Object Event Handle error:");
                NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.EventSynchronizationFailed, "", KodoMessageType.Error, NotificationCategory.KodoHistory));
                SendLogs();
            }
            Serilog.Log.Error("UnKnown event type: {type}, guid: {guid}", kodoEvent.EntityType, kodoEvent.Guid);

            return true;
        }

        /// <summary>
        /// Keeps the local store in step with the fetched page. Stored events dated at or after
        /// lastUpdate are deleted when their GUID is absent from eventList, and all events dated
        /// before lastUpdate are deleted outright. Example with lastUpdate 1000: stored events at
        /// 900, and at 1200 with a GUID not in the list, are deleted; one at 1100 whose GUID is
        /// listed is kept.
        /// </summary>
        protected void RemoveUnusedEvent(List<EntityEventListRecord> eventList, long lastUpdate)
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var eventRepository = new EventRepository(unitOfWork);
                var eventToDelete = new List<EventEntity>();

                var existingEvents = eventRepository.GetAll().Where(e => e.Date >= lastUpdate).ToList();
                if (existingEvents != null)
                {
                    foreach (var eventEntity in existingEvents)
                    {
                        if (!eventList.Any(e => e.Guid == eventEntity.GUID))
                        {
                            eventToDelete.Add(eventEntity);
                        }
                    }
                }

                var eventsOlderThenLastUpdateDate = eventRepository.GetAll().Where(e => e.Date < lastUpdate).ToList();
                if (eventsOlderThenLastUpdateDate != null)
                {
                    eventToDelete.AddRange(eventsOlderThenLastUpdateDate);
                }

                foreach (var eventEntity in eventToDelete)
                {
                    eventRepository.DeleteEntity(eventEntity);
                    unitOfWork.Commit();
                }
            }
        }

        /// <summary>
        /// Applies a share event to the global share list. An ADMIN share with an ASSIGNED_TO event
        /// is added, and a USER share is removed whatever the event type. Any other combination, or
        /// an entity that is not ShareDetailsForEvent, is logged as unknown; every path returns
        /// true, so the event is never retried.
        /// </summary>
        protected bool ShareEventHandle(EntityEventListRecord kodoEvent)
        {
            if (kodoEvent.Entity is ShareDetailsForEvent item)
            {
                if (item.Type == ShareType.ADMIN)
                {
                    if (kodoEvent.Type == EventType.ASSIGNED_TO)
                    {
                        GlobalShareHelper.AddGlobalShare(new Model.Storage.GlobalShare() { GUID = item.Guid, Name = item.Name });
                        return true;
                    }
                }
                else if (item.Type == ShareType.USER)
                {
                    GlobalShareHelper.RemoveGlobalShare(item.Guid);
                    return true;
                }
            }
            Serilog.Log.Error("UnKnown event type: {type}, guid: {guid}", kodoEvent.EntityType, kodoEvent.Guid);

            return true;
        }
        /// <summary>
        /// Static, so it is shared by every instance, and ClearEvent and Synchronization serialise
        /// on it across all of them.
        /// </summary>
        private static readonly object _timerlocker = new object();
        /// <summary>
        /// Page size passed to GetEventsList; a page holding this many events makes Synchronization
        /// ask for another one.
        /// </summary>
        private readonly uint _maxEventCount = 200;
        /// <summary>
        /// Checked before the lock is taken, so a tick that arrives while a pass is running returns
        /// at once instead of queuing behind it. It is reset in a finally block.
        /// </summary>
        private bool _isSynchronizationInProgress = false;
        private double _period = 60000;
        private Timer _timer;

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Synchronization();
        }

        /// <summary>
        /// Handles one page. Events already stored as completed are skipped, which drops the
        /// repeats that page boundaries fetch again. Other events are saved before their handler
        /// runs, so if the handler throws, the event stays uncompleted in the store, where
        /// GetLastEventUpdate can pick it up as a start date. The catch keeps one failing event
        /// from stopping the rest of the page.
        /// </summary>
        private void EventProcessing(long lastUpdate, List<EntityEventListRecord> eventList)
        {
            if (eventList != null)
            {
                RemoveUnusedEvent(eventList, lastUpdate);

                using (var unitOfWork = new UnitOfWork())
                {
                    var eventRepository = new EventRepository(unitOfWork);

                    foreach (var kodoEvent in eventList)
                    {
                        var kodoEventEntity = new EventEntity(kodoEvent);
                        var dbEvent = eventRepository.Get(kodoEventEntity.GUID);
                        if (dbEvent == null || !dbEvent.Complited)
                        {
                            eventRepository.AddOrUpdate(kodoEventEntity);
                            unitOfWork.Commit();
                            try
                            {
                                var isCompleted = false;
                                switch (kodoEvent.EntityType)
                                {
                                    case EntityType.PROTECTEDOBJECT:
                                        isCompleted = ProtectedObjectEventHandle(kodoEvent);
                                        break;

                                    case EntityType.SHARE:
                                        isCompleted = ShareEventHandle(kodoEvent);
                                        break;

                                    default:
                                        isCompleted = true;
                                        Serilog.Log.Error("UnKnown event type: {type}, guid: {guid}", kodoEvent.EntityType, kodoEvent.Guid);
                                        break;
                                }

                                // The handler's result decides whether this event is skipped on
                                // later passes.
                                kodoEventEntity.Complited = isCompleted;
                                eventRepository.AddOrUpdate(kodoEventEntity);
                                unitOfWork.Commit();
                            }
                            catch (Exception e)
                            {
                                Serilog.Log.Error(e, "Event Synchronization error:");
                                NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.EventSynchronizationFailed, "", KodoMessageType.Error, NotificationCategory.KodoHistory));
                                SendLogs();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one pass. The pass is skipped when sending is paused or a pass is already running;
        /// otherwise it reads pages until one comes back null or shorter than _maxEventCount. The
        /// cumulative file-history notification is set for the pass and released in the outer
        /// finally, which runs on every tick.
        /// </summary>
        private void Synchronization()
        {
            try
            {
                if (!GlobalService.IsSendingPaused && !_isSynchronizationInProgress)
                {
                    lock (_timerlocker)
                    {
                        try
                        {
                            _isSynchronizationInProgress = true;

                            NotificationService.Instance.SetCumulativeFileHistoryNotification();

                            var eventRestService = new EventRestService(GlobalService.Settings.KodoServer);
                            // lastUpdate stays fixed for the whole pass and is the date
                            // EventProcessing prunes against, while pageUpdate advances from page
                            // to page.
                            var lastUpdate = GetLastEventUpdate();
                            var pageUpdate = lastUpdate;
                            var eventList = eventRestService.GetEventsList(lastUpdate, _maxEventCount);
                            do
                            {
                                if (eventList != null)
                                {
                                    EventProcessing(lastUpdate, eventList);
                                    // A full page of 200 events means more may follow, so the next
                                    // page starts at the date of the last event. Events that share
                                    // that date are fetched again but skipped once completed; a page
                                    // whose events all have its own start date cannot move on by
                                    // date, so the next page starts one millisecond later.
                                    if (eventList.Count >= _maxEventCount)
                                    {
                                        var nextUpdate = eventList.Last().Date;
                                        pageUpdate = nextUpdate > pageUpdate ? nextUpdate : pageUpdate + 1;
                                        eventList = eventRestService.GetEventsList(pageUpdate, _maxEventCount);
                                    }
                                    else
                                    {
                                        eventList = null;
                                    }
                                }
                            } while (eventList != null);
                        }
                        finally
                        {
                            _isSynchronizationInProgress = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the server call or the store ends the whole pass; the next
                // tick starts again from GetLastEventUpdate.
                Serilog.Log.Error(e, "Event Synchronization error:");
                NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.EventSynchronizationFailed, "", KodoMessageType.Error, NotificationCategory.KodoHistory));
                SendLogs();
            }
            finally
            {
                NotificationService.Instance.ReleaseCumulativeFileHistoryNotification();
            }
        }
    }
}
