/*
 * Notification carrying a ProtectionState, fixed to type ProtectionStateChenged and category None;
 * the base ToNotificationHistory does not copy the state into history.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class ProtectionStateChengedNotification : Notification
    {
        [DataMember]
        public ProtectionState ProtectionState { get; set; }

        public ProtectionStateChengedNotification(ProtectionState state)
            : base(NotificationType.ProtectionStateChenged, NotificationCategory.None)
        {
            ProtectionState = state;
        }
    }
}
