/*
 * Wraps a volume record to derive flags: fixed drives with a letter are visible, and visible ones
 * are enabled unless they hold the system directory.
 */
using System.IO;
using Kodo.BareMachineRecovery.DTO;

namespace Tallatix.Kodo.Core.Infrastructure.Wrappers
{
    public class WmiVolumeInfoWrapper
    {
        public WmiVolumeInfoWrapper(WmiVolumeInfo wmiVolumeInfo)
        {
            WmiVolumeInfo = wmiVolumeInfo;
        }

        /// <summary>
        /// The caption is compared case-insensitively with a root such as C:\, so the system volume
        /// stays visible but disabled.
        /// </summary>
        public bool IsEnabled => IsVisible && !WmiVolumeInfo.Caption.Equals(SystemDirectoryRoot, System.StringComparison.InvariantCultureIgnoreCase);

        public bool IsVisible => WmiVolumeInfo.DriveLetter != null && WmiVolumeInfo.DriveType == DriveType.Fixed;


        public WmiVolumeInfo WmiVolumeInfo { get; }
        public bool IsExcluded { get; set; }

        private static string SystemDirectoryRoot = Path.GetPathRoot(System.Environment.SystemDirectory);
    }
}
