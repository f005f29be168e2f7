/*
 * A Notification that carries a boolean Value. The constructor passes the type, the category and
 * the duplicate flag (false unless given) to the base, and adds only Value as a data member.
 */
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class BooleanNotification : Notification
    {
        public BooleanNotification(
            bool value,
            NotificationType notificationType,
            NotificationCategory notificationCategory,
            bool eliminateDuplicate = false
        ) : base(notificationType, notificationCategory, eliminateDuplicate) { this.Value = value; }

        [DataMember]
        public bool Value { get; set; }

    }
}
