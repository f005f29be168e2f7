/*
 * Base notification recording its type, category, duplicate flag and creation time, which can be
 * turned into a NotificationHistory. The KnownType attributes let the DataContract serializer
 * handle the four listed subclasses when a Notification-typed member holds one. Subclasses pass
 * their fixed type through the base constructor. GetTitleByNotificationType maps the type to a
 * resource string, and the default ToNotificationHistory uses it for the title.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    [KnownType(typeof(RestoreFolderNotification))]
    [KnownType(typeof(ProtectionStateChengedNotification))]
    [KnownType(typeof(KodoMessageNotification))]
    [KnownType(typeof(BooleanNotification))]
    public class Notification
    {
        [DataMember]
        public DateTime CreationDate { get; private set; }

        /// <summary>
        /// Defaults to false; KodoMessageNotification's second constructor sets it after the base
        /// call.
        /// </summary>
        [DataMember]
        public bool EliminateDuplicate { get; set; }

        [DataMember]
        public NotificationCategory NotificationCategory { get; set; }

        [DataMember]
        public NotificationType NotificationType { get; set; }

        public Notification(NotificationType notificationType, NotificationCategory notificationCategory, bool eliminateDuplicate = false)
        {
            NotificationType = notificationType;
            NotificationCategory = notificationCategory;
            EliminateDuplicate = eliminateDuplicate;
            // Local time, not UTC; the private setter means only this constructor or
            // deserialization assigns it.
            CreationDate = DateTime.Now;
        }

        /// <summary>
        /// Several types share a title: LoggedOut and SendLogout both return Logout. Any type
        /// without a case, such as KodoMessage, RestoreFolder or ProtectionStateChenged, falls to
        /// default and returns the enum member's name, e.g. "RestoreFolder".
        /// </summary>
        public virtual string GetTitleByNotificationType()
        {
            switch (NotificationType)
            {
                case NotificationType.QuotaExceeded:
                    return Properties.Resources.QuotaHasExceeded;

                case NotificationType.ThresholdExceeded:
                    return Properties.Resources.ThresholdHasExceeded;

                case NotificationType.BackupStarted:
                    return Properties.Resources.BackupStarted;

                case NotificationType.BackupCompleted:
                    return Properties.Resources.BackupCompleted;

                case NotificationType.UpgradeRequried:
                    return Properties.Resources.UpgradeAvailable;

                case NotificationType.TrialExpired:
                    return Properties.Resources.TrialExpired;

                case NotificationType.PassowrdChanged:
                    return Properties.Resources.PasswordHasBeenChanged;

                case NotificationType.OrganizationIsCurrentlyNotActive:
                    return Properties.Resources.OrganizationIsCurrentlyNotActive;

                case NotificationType.DeviceRemoved:
                    return Properties.Resources.DeviceHasBeenRemoved;

                case NotificationType.TSMConnectionError:
                    return Properties.Resources.TSMServerNotAvailable;

                case NotificationType.TSMReconnect:
                    return Properties.Resources.ReconnectToTSMServer;

                case NotificationType.DeviceHasBeenLocked:
                    return Properties.Resources.DeviceHasBeenLocked;

                case NotificationType.UserHasBeenLocked:
                    return Properties.Resources.UserHasBeenLocked;

                case NotificationType.EncryptionPasswordRequired:
                    return Properties.Resources.EncryptionPasswordRequired;

                case NotificationType.EncryptionPoliceConflict:
                    return Properties.Resources.EncryptionPolicyConflict;

                case NotificationType.KODOServerIsNotResponding:
                    return Properties.Resources.CantConnectToKodoServer;

                case NotificationType.KODOServerIsResponding:
                    return Properties.Resources.ReconnectedToKODOServer;

                case NotificationType.LoggedOut:
                    return Properties.Resources.Logout;

                case NotificationType.SendLogout:
                    return Properties.Resources.Logout;

                case NotificationType.ClientUpdateSuccesfull:
                    return Properties.Resources.ClientUpdateSuccesfull;

                case NotificationType.BackupApiHasBeenChange:
                    return Properties.Resources.BackupApiHasBeenChange;

                default:
                    return NotificationType.ToString();
            }
        }
        /// <summary>
        /// Copies only CreationDate and the type-derived title; Message, FullPath and MessageType
        /// stay at their defaults unless a subclass overrides this method, as
        /// KodoMessageNotification does.
        /// </summary>
        public virtual NotificationHistory ToNotificationHistory()
        {
            return new NotificationHistory
            {
                CreationDate = CreationDate,
                Title = GetTitleByNotificationType()
            };
        }

        /// <summary>
        /// Returns true for exactly five types, DeviceHasBeenLocked, TrialExpired, PassowrdChanged,
        /// OrganizationIsCurrentlyNotActive and UserHasBeenLocked, and false for every other type.
        /// </summary>
        public bool UpdateLastNotification()
        {
            if (NotificationType == NotificationType.DeviceHasBeenLocked)
                return true;

            if (NotificationType == NotificationType.TrialExpired)
                return true;

            if (NotificationType == NotificationType.PassowrdChanged)
                return true;

            if (NotificationType == NotificationType.OrganizationIsCurrentlyNotActive)
                return true;

            if (NotificationType == NotificationType.UserHasBeenLocked)
                return true;

            return false;
        }
    }
}
