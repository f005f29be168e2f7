/*
 * Picks the later of an entry's last write time and creation time. A file whose creation time is
 * newer than its write time, as after a copy on Windows, is still dated by that newer moment, and
 * equal times return the creation time.
 */
using Alphaleonis.Win32.Filesystem;
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Extensions
{
    public static class FileSystemEntryInfoExtension
    {
        public static DateTime GetLastModifiedDate(this FileSystemEntryInfo fileSystemEntryInfo)
        {
            DateTime lastModificationDate;
            if (fileSystemEntryInfo.LastWriteTime > fileSystemEntryInfo.CreationTime)
            {
                lastModificationDate = fileSystemEntryInfo.LastWriteTime;
            }
            else
            {
                lastModificationDate = fileSystemEntryInfo.CreationTime;
            }
            return lastModificationDate;
        }
    }
}
