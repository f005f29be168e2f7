/*
 * Device platforms plus broad groups such as DESKTOP, MOBILE, ANY and BROWSER. WINDOWS is 0.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum DeviceOS
    {
		WINDOWS,
        OSX,
        LINUX,
        WINDOWS_PHONE,
        IOS,
        ANDROID,
        DESKTOP,
        MOBILE,
        ANY,
        BROWSER
    }
}
