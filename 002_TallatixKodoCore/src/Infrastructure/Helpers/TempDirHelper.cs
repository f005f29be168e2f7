/*
 * Tracks how much data sits in the temp directory and decides whether another file may go there.
 * Callers report changes through AfterAddFileToTemp and AfterDeleteFileToTemp, which maintain
 * CurrentTempSize. IsFreeSpaceAvailable checks disk space and MaxTempSize and stores rejected
 * files in MissedFiles. When a deletion brings usage under the limit with disk space to spare,
 * OnFreeSpaceAvailableIsEnable receives those files. All state is static, shared across threads
 * and guarded by two locks.
 */
using Serilog;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class TempDirHelper
    {
        private static readonly object _currentTempSizeLocker = new object();
        private static readonly object _missedFilesLocker = new object();
        /// <summary>
        /// Bytes in use: raised by the real file length on add, lowered by the caller's size on
        /// delete.
        /// </summary>
        private static long CurrentTempSize = 0;
        /// <summary>
        /// Zero means no limit, and the temp-size check is skipped.
        /// </summary>
        private static long MaxTempSize = 0;
        /// <summary>
        /// Keyed by full name, so a file rejected repeatedly is stored once with its latest DTO.
        /// </summary>
        private static Dictionary<string, FileSystemChangeDto> MissedFiles = new Dictionary<string, FileSystemChangeDto>();
        public static event Action<Dictionary<string, FileSystemChangeDto>> OnFreeSpaceAvailableIsEnable;
        public static Action SetUnProtected;

        public static void SetMaxTempSize(long maxTempSize)
        {
            MaxTempSize = maxTempSize;
        }
        /// <summary>
        /// Adjusts the total only if the file is already gone. The size lock is taken before the
        /// missed-files lock, the same order IsFreeSpaceAvailable uses, which avoids deadlock. The
        /// event needs 5,242,880 bytes (5 × 1024 × 1024) free on the drive named by fileName's
        /// first character, and handlers get the live dictionary under both locks.
        /// </summary>
        public static void AfterDeleteFileToTemp(string fileName, long fileSize)
        {
            if (!File.Exists(fileName))
            {
                lock (_currentTempSizeLocker)
                {
                    lock (_missedFilesLocker)
                    {
                        CurrentTempSize -= fileSize;

                        if (CurrentTempSize < MaxTempSize)
                        {
                            if (DriveHelper.IsFreeSpaceAvailable(fileName[0].ToString(), 5242880L))
                            {
                                if (MissedFiles.Count > 0)
                                {
                                    OnFreeSpaceAvailableIsEnable?.Invoke(MissedFiles);
                                }
                            }
                        }
                    }
                }
            }
        }
        public static void AfterAddFileToTemp(string TemporaryFileName)
        {
            if (File.Exists(TemporaryFileName))
            {
                lock (_currentTempSizeLocker)
                {
                    var fileInfo = new FileInfo(TemporaryFileName);

                    CurrentTempSize += fileInfo.Length;
                }
            }
        }
        /// <summary>
        /// The disk check uses fileSize on the drive from TemporaryDirectory's first character; the
        /// limit check uses file.Size. With a 100 MB limit, 90 MB used and a 15 MB file, 105 MB
        /// exceeds the limit, so the file is stored as missed, an event and a notification go out,
        /// SetUnProtected runs and false is returned.
        /// </summary>
        public static bool IsFreeSpaceAvailable(FileSystemChangeDto file, long fileSize)
        {
            if (file == null)
            {
                return false;
            }

            char letter = file.TemporaryDirectory[0];
            if (!DriveHelper.IsFreeSpaceAvailable(letter.ToString(), fileSize))
            {
                Log.Error("Cannot backup {name} file. Less than {sapceLimit} free space available.", file.FullName, StringsUtils.SizeSuffix(DriveHelper.FreeSpaceLimit));
                var errorNotification = new KodoMessageNotification("Backup", string.Format(Properties.Resources.FreeSpaceUnavailable, StringsUtils.SizeSuffix(DriveHelper.FreeSpaceLimit)), KodoMessageType.Error, NotificationCategory.KodoHistory, "");
                lock (_missedFilesLocker)
                {
                    MissedFiles[file.FullName] = file;
                }

                using (DeviceEventService eventService = new DeviceEventService(GlobalService.GetKodoServerAddress()))
                {
                    eventService.SendDeviceEvent(DeviceEventType.LOW_FREE_DISK_SPACE);
                }

                errorNotification.EliminateDuplicate = true;
                NotificationService.Instance.SendNotification(errorNotification);
                SetUnProtected?.Invoke();
                return false;
            }

            

            if(MaxTempSize == 0L)
            {
                return true;
            }

            if (file.Size == 0L)
            {
                return true;
            }

            lock (_currentTempSizeLocker)
            {
                if (CurrentTempSize + file.Size > MaxTempSize)
                {
                    lock (_missedFilesLocker)
                    {
                        MissedFiles[file.FullName] = file;
                    }

                    Log.Error("Cannot backup {name} file. There is not enouhg space in KodoTemp. Max KodoTemp size {maxTemSize}, current size {currentTempSize}, file size {fileSize}", file.FullName, StringsUtils.SizeSuffix(MaxTempSize), StringsUtils.SizeSuffix(CurrentTempSize), StringsUtils.SizeSuffix(file.Size));
                    var errorNotification = new KodoMessageNotification("Backup", string.Format(Properties.Resources.KodoTempFreeSpaceUnavailable), KodoMessageType.Error, NotificationCategory.KodoHistory, "");
                    using (DeviceEventService eventService = new DeviceEventService(GlobalService.GetKodoServerAddress()))
                    {
                        eventService.SendDeviceEvent(DeviceEventType.TEMP_SIZE_EXCEEDED);
                    }

                    errorNotification.EliminateDuplicate = true;
                    NotificationService.Instance.SendNotification(errorNotification);
                    SetUnProtected?.Invoke();
                    return false;
                }
                return true;
            }
        }

        public static int GetMissedFilesCount()
        {
            return MissedFiles.Count();
        }

        /// <summary>
        /// Lets callers take the same lock when they use the dictionary passed to
        /// OnFreeSpaceAvailableIsEnable.
        /// </summary>
        public static object GetMissedFilesLocker()
        {
            return _missedFilesLocker;
        }
    }
}
