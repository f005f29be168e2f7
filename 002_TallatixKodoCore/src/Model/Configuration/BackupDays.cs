/*
 * Bit flags for the days a backup may run. Days combine with |, so Monday | Friday is 0x11, which
 * is 17.
 */
namespace Tallatix.Kodo.Core.Model.Configuration
{
    using System;

    [Flags]
    public enum BackupDays
    {
        Monday = 0x1,
        Tuesday = 0x2,
        Wednesday = 0x4,
        Thursday = 0x8,
        Friday = 0x10,
        Saturday = 0x20,
        Sunday = 0x40
    }
}
