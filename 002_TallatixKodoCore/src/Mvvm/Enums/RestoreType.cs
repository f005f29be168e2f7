/*
 * How a restore handles files, from All at 0 through Cancel at 4.
 */
namespace Tallatix.Kodo.Core.Mvvm.Enums
{
    public enum RestoreType
    {
        All = 0,
        Overwrite,
        Skip,
        DecidePerFile,
        Cancel
    }
}
