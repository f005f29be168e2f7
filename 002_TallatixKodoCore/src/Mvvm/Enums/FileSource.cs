/*
 * Where a UI file list comes from: a directory listing, which is 0, or a search.
 */
namespace Tallatix.Kodo.Core.Mvvm.Enums
{
    public enum FileSource
    {
        Directory = 0,
        Search
    }
}
