using System.IO;

namespace Kodo.BareMachineRecovery.DTO
{
    /// <summary>
    /// Stand-in for the bare-machine-recovery assembly's volume record (a WMI Win32_Volume):
    /// the three properties the core reads.
    /// </summary>
    public class WmiVolumeInfo
    {
        public string Caption { get; set; }

        public string DriveLetter { get; set; }

        public DriveType DriveType { get; set; }
    }
}
