/*
 * Switches sleep behaviour through SetThreadExecutionState: PreventSleep keeps the system awake
 * until AllowSleep clears that request.
 */
using Tallatix.Kodo.Core.Infrastructure.Native;
using Tallatix.Kodo.Core.Infrastructure.Native.Enum;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class SystemHelper
    {
        public static void AllowSleep()
        {
            NativeMethods.SetThreadExecutionState(ExecutionState.EsContinuous);
        }

        public static void PreventSleep()
        {
            NativeMethods.SetThreadExecutionState
                  (ExecutionState.EsContinuous | ExecutionState.EsSystemRequired);
        }
    }
}
