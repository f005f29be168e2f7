/*
 * Flag bits passed to and returned by SetThreadExecutionState, combined with bitwise OR.
 */
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Native.Enum
{
    [Flags]
    public enum ExecutionState : uint
    {
        EsAwayModeRequired = 0x00000040,
        EsContinuous = 0x80000000,
        EsDisplayRequired = 0x00000002,
        EsSystemRequired = 0x00000001
    }
}
