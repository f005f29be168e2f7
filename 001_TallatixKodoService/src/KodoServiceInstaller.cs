/*
 * Registers the Windows service with the .NET installer framework, set to run under LocalSystem,
 * start automatically and depend on WINMGMT. Install and uninstall both stop a running instance
 * first and wait for it to stop, and after an install the service is started again. The
 * constructor builds the process and service installers once and keeps them in a field. It adds
 * them to Installers only when no service by that name is registered, so an uninstall can add them
 * later. Progress and failures go to a Serilog file log, and errors while starting or stopping are
 * logged but not rethrown.
 */
using Serilog;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Tallatix.Kodo.Service
{
    /// <summary>
    /// RunInstaller(true) lets the installer tool find this class in the assembly and run it.
    /// </summary>
    [RunInstaller(true)]
    public class KodoServiceInstaller : Installer
    {
        /// <summary>
        /// Name the service is registered under and the name every ServiceController here opens;
        /// Service sets the same string as its ServiceName.
        /// </summary>
        protected const string KodoServiceName = "KodoService";

        /// <summary>
        /// Kept even when they are not added, so OnBeforeUninstall can fill an Installers
        /// collection the constructor left empty.
        /// </summary>
        private readonly Installer[] _serviceInstallers;

        public KodoServiceInstaller()
        {
            // Runs first, so every later step, including the existence check, can log.
            SetupLogger();

            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.ServiceName = KodoServiceName;
            serviceInstaller.Description = "Tallatix Kodo Continuous Data Protection Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // The service manager starts Windows Management Instrumentation before this service.
            serviceInstaller.ServicesDependedOn = new[] { "WINMGMT" };
            _serviceInstallers = new Installer[] { processInstaller, serviceInstaller };

            // If the service is already registered, no installers are added. A reinstall then only
            // stops and restarts it, and its account, start type and dependency stay as they were;
            // an uninstall adds them (OnBeforeUninstall) to remove the registration.
            if (IsKodoServiceExists)
                return;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            StopService();
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            StartService();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            StopService();
            // Count is zero only when the constructor found the service already registered. Adding
            // the installers here lets the base uninstall remove that registration. When they are
            // already present they are not added a second time.
            if (Installers.Count == 0)
                Installers.AddRange(_serviceInstallers);
        }

        private void SetupLogger()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Builds the path Tallatix\Kodo\install.log under the machine-wide application data
            // folder.
            appData = Path.Combine(appData, "Tallatix", "Kodo", "install.log");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(appData)
                .CreateLogger();
        }

        private void StartService()
        {
            try
            {
                Log.Information("Starting service");

                using var service = new ServiceController(KodoServiceName);
                service.Start();
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception on StartService:");
            }
        }

        private void StopService()
        {
            try
            {
                // Without this check, reading Status on a service name that is not registered
                // would throw.
                if (!IsKodoServiceExists)
                    return;

                using var service = new ServiceController(KodoServiceName);
                if(service.Status == ServiceControllerStatus.Running)
                {
                    Log.Information("Stopping service");
                    // Waits until the service has stopped, so its files are no longer locked.
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception on StopService:");
            }
        }

        /// <summary>
        /// Scans every service on the machine and compares names with exact, case-sensitive
        /// equality.
        /// </summary>
        private bool IsKodoServiceExists => ServiceController.GetServices().Any(w => w.ServiceName == KodoServiceName);
    }
}
