/*
 * Where restored files go. OriginalLocation is 0, so it is the default.
 */
namespace Tallatix.Kodo.Core.Mvvm.Enums
{
    public enum RestoreLocationType
    {
        OriginalLocation = 0,
        Desktop,
        DifferentLocation
    }
}
