/*
 * Keeps the local table of global shares in step with share events and tells the user about
 * changes through NotificationService. Methods that touch the table take the same static lock and
 * open their own UnitOfWork with an EventRepository. The methods that write commit before
 * returning. Failures are logged and not rethrown, and the boolean methods then return false.
 */
using Serilog;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class GlobalShareHelper
    {
        /// <summary>
        /// Serializes table access across threads. C# lock is reentrant on the same thread, so
        /// ClearGlobalShareTable can call GetKnownGlobalSharesList while it already holds the lock.
        /// </summary>
        private static readonly object _globalShareLocker = new object();

        /// <summary>
        /// Returns true when the share was stored and false only when an exception occurred. A
        /// share with a new GUID is added and announced; a known GUID is updated without a
        /// notification.
        /// </summary>
        public static bool AddGlobalShare(GlobalShare share)
        {
            try
            {
                lock (_globalShareLocker)
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var eventRepository = new EventRepository(unitOfWork);
                        var existingGlobalShare = eventRepository.GetGlobalShare(share.GUID);
                        if (existingGlobalShare == null)
                        {
                            eventRepository.AddGlobalShare(share);
                            unitOfWork.Commit();
                            var notification = new KodoMessageNotification(Properties.Resources.YouHaveNewGlobalShare, share.Name, KodoMessageType.Info, NotificationCategory.KodoHistory);
                            NotificationService.Instance.SendNotification(notification);
                            return true;
                        }
                        else
                        {
                            eventRepository.AddOrUpdateGlobalShare(share);
                            unitOfWork.Commit();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AddGlobalShare error: ");
            }
            return false;
        }

        public static void ClearGlobalShareTable()
        {
            try
            {
                lock (_globalShareLocker)
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var eventRepository = new EventRepository(unitOfWork);
                        // Reads the list in a separate unit of work under the same lock, then
                        // removes each share. It commits after every removal, so an exception
                        // partway keeps the removals already committed.
                        var knownGlobalShares = GetKnownGlobalSharesList();
                        if (knownGlobalShares != null)
                        {
                            foreach (var gs in knownGlobalShares)
                            {
                                eventRepository.RemoveGlobalShare(gs);
                                unitOfWork.Commit();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ClearGlobalShareTable error: ");
            }
        }

        public static List<GlobalShare> GetKnownGlobalSharesList()
        {
            // Starts as an empty list, so an exception returns it empty. On success the
            // repository's list is returned as it is.
            List<GlobalShare> lst = new List<GlobalShare>();
            try
            {
                lock (_globalShareLocker)
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var eventRepository = new EventRepository(unitOfWork);
                        lst = eventRepository.GetAllGlobalShares();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetListOfKnownGlobalShares error: ");
            }
            return lst;
        }

        /// <summary>
        /// Returns true when nothing needs reporting or a notification was sent, and false only on
        /// an exception. Only CREATED and UPDATED events for a file in a known global share raise a
        /// notification. The file name is the title and the share name goes into the text.
        /// </summary>
        public static bool NewGlobalShareFile(EntityEventListRecord kodoEvent)
        {
            try
            {
                // An entity that is not ProtectedObjectDetails gives null here. If any known share
                // exists, the lookup below then throws and the catch returns false.
                var protectedObject = kodoEvent.Entity as ProtectedObjectDetails;

                var globalShare = GetKnownGlobalSharesList().FirstOrDefault(s => s.GUID == protectedObject.Share.guid);
                if (globalShare == null)
                {
                    return true;
                }

                switch (kodoEvent.Type)
                {
                    case EventType.CREATED:
                        {
                            var info = string.Format(Properties.Resources.NewFileInGlobalShare, globalShare.Name);
                            var notification = new KodoMessageNotification(protectedObject.Name, info, KodoMessageType.Info, NotificationCategory.FileHistory);
                            NotificationService.Instance.SendNotification(notification);
                            return true;
                        }
                    case EventType.UPDATED:
                        {
                            var info = string.Format(Properties.Resources.UpdatedFileInGlobalShare, globalShare.Name);
                            var notification = new KodoMessageNotification(protectedObject.Name, info, KodoMessageType.Info, NotificationCategory.FileHistory);
                            NotificationService.Instance.SendNotification(notification);
                            return true;
                        }
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "NewGlobalShareFile error: ");
            }
            return false;
        }

        /// <summary>
        /// An unknown GUID counts as success and sends no notification. Otherwise the share is
        /// removed, the change is committed and the user is told of the disconnection.
        /// </summary>
        public static bool RemoveGlobalShare(string guid)
        {
            try
            {
                lock (_globalShareLocker)
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var eventRepository = new EventRepository(unitOfWork);
                        var gs = eventRepository.GetGlobalShare(guid);
                        if (gs == null)
                        {
                            return true;
                        }

                        eventRepository.RemoveGlobalShare(gs);
                        unitOfWork.Commit();
                        var notification = new KodoMessageNotification(Properties.Resources.YouHaveBeenDisconnectedFromGlobalShare, gs.Name, KodoMessageType.Info, NotificationCategory.KodoHistory);
                        NotificationService.Instance.SendNotification(notification);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RemoveGlobalShare error: ");
            }
            return false;
        }
    }
}
