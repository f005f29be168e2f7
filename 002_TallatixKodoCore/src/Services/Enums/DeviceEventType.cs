/*
 * Device events for exceeded temporary size and for low free disk space.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum DeviceEventType
    {
        TEMP_SIZE_EXCEEDED,
        LOW_FREE_DISK_SPACE
    }

}
