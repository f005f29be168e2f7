/*
 * Declares the kernel32 SetThreadExecutionState import, typed with the ExecutionState flags.
 */
using System.Runtime.InteropServices;
using Tallatix.Kodo.Core.Infrastructure.Native.Enum;

namespace Tallatix.Kodo.Core.Infrastructure.Native
{
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
    }
}
