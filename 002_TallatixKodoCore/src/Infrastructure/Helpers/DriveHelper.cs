/*
 * Answers disk-space questions through DriveInfo: a used-space percentage, optionally as if
 * fileSize more bytes were free, whether a file fits while leaving FreeSpaceLimit bytes spare, and
 * whether a path sits on a network drive. A drive that is not ready is logged and gives 0 or
 * false.
 */
using Serilog;
using System;
using System.IO;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class DriveHelper
    {
        /// <summary>
        /// 524,288,000 bytes, that is 500 × 1024 × 1024, must remain free after the file is
        /// counted.
        /// </summary>
        public static readonly long FreeSpaceLimit = 524288000;

        public static int GetAvailableFreeSpacePercentage(string driveLetter, long fileSize)
        {
            var drive = new DriveInfo(driveLetter);

            if (drive.IsReady)
            {
                // Example: total 1000, free 300 and fileSize 100 give 100 - 100*400/1000 = 60. If
                // free space plus fileSize exceeds the total, the result is 0.
                if ((drive.AvailableFreeSpace + fileSize) > drive.TotalSize)
                {
                    return 0;
                }
                else
                {
                    return (Int32)(100 - (100 * (drive.AvailableFreeSpace + fileSize) / drive.TotalSize));
                }
            }

            Log.Error("Drive {driveLetter} is not ready. Cannnot copy file.", driveLetter);

            return 0;
        }

        public static int GetAvailableFreeSpacePercentage(string driveLetter)
        {
            var drive = new DriveInfo(driveLetter);

            if (drive.IsReady)
            {
                return (Int32)(100 - (100 * drive.AvailableFreeSpace / drive.TotalSize));
            }

            Log.Error("Drive {driveLetter} is not ready. Cannnot copy file.", driveLetter);

            return 0;
        }

        public static bool IsFreeSpaceAvailable(string driveLetter, long fileSize)
        {
            var drive = new DriveInfo(driveLetter);

            if (drive.IsReady && drive.AvailableFreeSpace - fileSize > DriveHelper.FreeSpaceLimit)
            {
                return true;
            }

            Log.Error("Drive {driveLetter} is not ready. Cannnot copy file.", driveLetter);

            return false;
        }

        public static bool IsMappedNetworkDrive(string path)
        {
            // A UNC path is never treated as a drive; otherwise the drive is taken from the path's
            // first character.
            if (path.StartsWith(@"\\"))
                return false;

            if (DirectoryHelper.IsValidPath(path))
            {
                var drive = new DriveInfo(path[0].ToString());
                if (drive.IsReady && drive.DriveType == DriveType.Network)
                    return true;
            }

            return false;
        }
    }
}
