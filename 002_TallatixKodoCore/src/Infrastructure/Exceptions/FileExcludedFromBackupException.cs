/*
 * A parameterless exception with no message or data, so its type alone tells this case apart when
 * caught.
 */
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Exceptions
{
    public class FileExcludedFromBackupException : Exception
    {
        public FileExcludedFromBackupException()
        { }
    }
}
