/*
 * One device in a device listing, deserialized from JSON. It adds two computed properties:
 * LastBackupDate turns the millisecond timestamp into a nullable DateTime, and IsDesktop groups
 * the OS values.
 */
using Newtonsoft.Json;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services.Enums;
using System;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// single element in device listing
    public class DeviceListRecordForDevice
    {
        /// active files
        [JsonProperty("activeFiles")]
        public int ActiveFiles { get; set; }
        /// device OS
        [JsonProperty("deviceOS")]
        public DeviceOS DeviceOS { get; set; }
        /// guid
        [JsonProperty("guid")]
        public string Guid { get; set; }
        /// last backup time
        [JsonProperty("lastBackupTime")]
        public long LastBackupTime { get; set; }
        /// name
        [JsonProperty("name")]
        public string Name { get; set; }
        /// status
        [JsonProperty("status")]
        public DeviceStatus Status { get; set; }
        /// total data
        [JsonProperty("totalData")]
        public long TotalData { get; set; }
        /// encrypted
        [JsonProperty("encrypted")]
        public bool Encrypted { get; set; }

        /// Last backup date
        public DateTime? LastBackupDate
        {
            get
            {
                // Zero means no backup has been recorded, so the date is null instead of the date
                // the helper would give for zero.
                if (LastBackupTime == 0L)
                {
                    return null;
                }

                // This raw value is in milliseconds, unlike the second-based times used by
                // Element.
                return DateTimeHelper.ConvertMilisecondToDateTime(LastBackupTime);
            }
        }
        /// is desktop
        public bool IsDesktop
        {
            get
            {
                // Only WINDOWS, OSX and LINUX count as desktop. Every other DeviceOS value makes
                // this false.
                return DeviceOS == DeviceOS.WINDOWS || DeviceOS == DeviceOS.OSX || DeviceOS == DeviceOS.LINUX;
            }
        }
    }
}
