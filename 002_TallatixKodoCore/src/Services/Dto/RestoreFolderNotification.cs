/*
 * Notification carrying a folder path, fixed to type RestoreFolder and category None; only the
 * constructor or deserialization can set Path.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class RestoreFolderNotification : Notification
    {
        [DataMember]
        public string Path { get; private set; }

        public RestoreFolderNotification(string path)
            : base(NotificationType.RestoreFolder, NotificationCategory.None)
        {
            Path = path;
        }
    }
}
