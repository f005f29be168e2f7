/*
 * Severity of a device event. WARNING is the only level, with value 0.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum DeviceEventLevel
    {
		WARNING,
    }
}
