/*
 * Device states, from LOCKED at 0 through the wipe-out states to ARCHIVED at 7.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum DeviceStatus
    {
		LOCKED,
		PENDING_ACTIVATION,
		PROTECTED,
		UNPROTECTED,
        WIPEOUT_PENDING,
        WIPEOUT_COMPLETE,
        WIPEOUT_INCOMPLETE,
        ARCHIVED,
    }

}
