/*
 * File kinds. Backup is the only member and has value 0.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum FileType
    {
        Backup = 0
    }
}
