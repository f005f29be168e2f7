namespace Tallatix.Kodo.Core.Services.FileSystem
{
    /// <summary>
    /// How a change reaches the backup: TempFile changes are copied into the temp folder first and
    /// are re-sent when temp space frees up; Snapshot changes are read from a shadow copy.
    /// </summary>
    public enum TempFileType
    {
        TempFile = 0,
        Snapshot = 1
    }
}
