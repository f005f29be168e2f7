/*
 * Reads and starts the service named by KodoServiceName through ServiceController, opening and
 * disposing a new controller on each call. Errors are logged and swallowed, so the check returns
 * false and the start simply returns.
 */
using Serilog;
using System;
using System.ServiceProcess;

namespace Tallatix.Kodo.Core.Infrastructure.Configuration
{
    /// <summary>
    /// The desktop client's view of the Kodo Windows service.
    /// </summary>
    public static class WindowsServiceManager
    {
        private const string KodoServiceName = "KodoService";

        public static bool IsServiceUpAndRunning()
        {
            try
            {
                using (var service = new ServiceController(KodoServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "IsServiceUpAndRunning error:");
                // A service that is not installed or cannot be queried makes Status throw, and it
                // is reported here as not running.
                return false;
            }
        }

        /// <summary>
        /// Starts the service when it is stopped and waits up to a minute for it to run.
        /// </summary>
        public static void StartServiceIfNeeded()
        {
            try
            {
                using (var service = new ServiceController(KodoServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                    }
                    // A service left Paused or StartPending by someone else also waits here.
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        // If the service does not reach Running within a minute, WaitForStatus
                        // throws a timeout exception, which the catch below logs.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "StartServiceIfNeeded error:");
            }
        }
    }
}
