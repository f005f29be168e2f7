/*
 * Pairs file system event arguments with whether the path is a file.
 */
using System.IO;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class FileSystemChange
    {
        public FileSystemEventArgs FileSystemEventArgs { get; set; }
        public bool IsFile { get; set; }
    }
}
