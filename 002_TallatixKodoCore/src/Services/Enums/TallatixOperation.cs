/*
 * Operation kinds with explicit values from 0 to 8. NONE is 0, so an unset field reads as NONE.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum TallatixOperation
    {
        NONE = 0,
        AUTO_BACKUP = 1,
        BACKUP_ON_DEMAND = 2,
        RESTORE_ALL = 3,
        RESTORE_SELECTED = 4,
        DEVICE_MIGRATION = 5,
        CROSS_PLATFORM_MIGRATION = 6,
        FIRST_BACKUP = 7,
        MOVE = 8,
    }
}
