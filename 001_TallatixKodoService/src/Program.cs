/*
 * Process entry point: starts the shared logger, logs unhandled exceptions and sets the working
 * directory to the install folder. It then hands a Service to the service manager or, when run
 * from a desktop session, starts one on a separate foreground thread. In the interactive case Main
 * returns right away, and that thread keeps the process alive.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Logging;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace Tallatix.Kodo.Service
{
    static class Program
    {
        static void Main()
        {
            try
            {
                LoggerHelper.StartLogger();
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                // Services otherwise start with the system folder as their working directory, so
                // relative paths used later resolve against the install folder instead.
                Environment.CurrentDirectory = ApplicationConfigurationManager.InstallDir;
                if (Environment.UserInteractive)
                {
                    Log.Information("Service start when Environment.UserInteractive");
                    Thread thread = new Thread(RunService)
                    {
                        Priority = ThreadPriority.BelowNormal
                    };
                    thread.Start();
                }
                else
                {
                    Log.Information("Service start release");
                    ServiceBase.Run(new ServiceBase[] { new Service() });
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception on Main");
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error((Exception)e.ExceptionObject, "Unhandled exception:");
        }

        public static void RunService()
        {
            Service service = null;
            try
            {
                service = new Service();
                service.StartInteractive();

                // StartInteractive returns once start-up is done, and this loop keeps the thread,
                // and with it the process, running.
                while (true)
                {
                    Thread.Sleep(50);
                }
            }
            catch
            {
                return;
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
