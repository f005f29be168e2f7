/*
 * Message notification whose type is always KodoMessage, with the caller choosing the category,
 * title, text, message kind and optional path. The second constructor chains to the first and then
 * sets EliminateDuplicate, because the base call leaves it at its default of false.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class KodoMessageNotification : Notification
    {
        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public KodoMessageType MessageType { get; set; }

        [DataMember]
        public string Title { get; set; }

        public KodoMessageNotification(string title, string message, KodoMessageType type, NotificationCategory notificationCategory, string fullPath = "")
            : base(NotificationType.KodoMessage, notificationCategory)
        {
            Title = title;
            // A null or empty title becomes a single space, so the stored title is never empty;
            // Message gets the same treatment below.
            if (string.IsNullOrEmpty(Title))
            {
                Title = " ";
            }
            Message = message;
            if (string.IsNullOrEmpty(Message))
            {
                Message = " ";
            }
            MessageType = type;
            FullPath = fullPath;
        }

        public KodoMessageNotification(string title, string message, KodoMessageType type, NotificationCategory notificationCategory, bool eliminateDuplicate, string fullPath = "")
            : this(title, message, type, notificationCategory, fullPath)
        {
            EliminateDuplicate = eliminateDuplicate;
        }

        /// <summary>
        /// Unlike the base version, copies Message, FullPath and MessageType, and uses Title rather
        /// than a title derived from NotificationType.
        /// </summary>
        public override NotificationHistory ToNotificationHistory()
        {
            return new NotificationHistory
            {
                CreationDate = CreationDate,
                Title = Title,
                Message = Message,
                FullPath = FullPath,
                MessageType = MessageType
            };
        }
    }
}
