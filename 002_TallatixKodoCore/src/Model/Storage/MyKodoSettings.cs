using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Infrastructure.Model;

namespace Tallatix.Kodo.Core.Model.Storage
{
    /// <summary>
    /// Sharing options of a MyKodo account.
    /// </summary>
    [DataContract]
    public class MyKodoSettings : DomainEntity
    {
        public MyKodoSettings()
        {
       
        }

        /// <summary>
        /// Unique identifier of the MyKodo account.
        /// </summary>
        [DataMember]
        [Key]
        public Guid SettingsId { get; set; }

        /// <summary>
        /// Folder sharing enabled.
        /// </summary>
        [DataMember]
        public Boolean MyKodoAllowFolderSharing { get; set; }

        /// <summary>
        /// Allow sharing via shared link.
        /// </summary>
        [DataMember]
        public Boolean MyKodoAllowSharingViaLink { get; set; }

        /// <summary>
        /// Public link maximum lifetime in days.
        /// </summary>
        [DataMember]
        public long MyKodoFileLinkMaxLifetime { get; set; }

        /// <summary>
        /// Is password for shared link required.
        /// </summary>
        [DataMember]
        public Boolean MyKodoFileLinkPasswordRequired { get; set; }

    }
}
