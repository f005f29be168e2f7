/*
 * Origin of a shared file, from THIS_DEVICE at 0 to MY_KODO.
 */
namespace Tallatix.Kodo.Core.Services.Remote.Responses.MyKodoShare
{
    public enum FileSource
    {
        THIS_DEVICE,
        MOBILE_DEVICE,
        SHARE,
        DESKTOP_DEVICE,
        MY_KODO
    }
}
