/*
 * Windows service host. On start it prepares the SQL Server Compact database file, applies the
 * saved language, starts the shared ApplicationService singleton and then its local services. The
 * singleton can end the service through its DeviceRemoved and OnStopService events, both of which
 * call Stop. OnStop, the finalizer and unhandled exceptions all dispose the singleton. The service
 * manager and Program's interactive run both go through the same OnStart.
 */
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Logging;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Services;
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using Log = Serilog.Log;

namespace Tallatix.Kodo.Service
{
    public class Service : ServiceBase
    {
        private IContainer components;
        
        public Service()
        {
            InitializeComponent();
        }

        ~Service()
        {
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Log.Information("Starting service - {version}", ApplicationConfigurationManager.ProductVersion);

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                
                base.OnStart(args);
                // Order matters: the database has to exist and pass verification before
                // SetKodoLanguage reads settings through a UnitOfWork and before the application
                // service starts.
                InitializeDatabase();
                SetKodoLanguage();
                InitializeApplicationService();
                Log.Information("Service started");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error on starting service:");
                // Any failure above disposes the singleton. The exception is only logged, so the
                // service manager still sees a completed start.
                ApplicationService.Instance.Dispose();
            }

            // Kept in its own try, so the local services are started even when the steps above
            // failed.
            try
            {
                ApplicationService.Instance.StartLocalServices();
            }
            catch (Exception)
            {
                Log.Error("Error on starting local services:");
            }
        }

        /// <summary>Starts the service as the service manager would, when no service manager runs it.</summary>
        internal void StartInteractive() => OnStart(new string[0]);

        void InitializeDatabase()
        {
            try
            {
                var engine = new SqlCeEngine(ApplicationConfigurationManager.ConnectionString);

                // A missing file is created empty, after creating its folder; its tables come from
                // the migrations registered below.
                if (!File.Exists(ApplicationConfigurationManager.DatabasePath))
                {
                    Directory.CreateDirectory(ApplicationConfigurationManager.AppData);
                    Log.Error("Database is missing: {path}", ApplicationConfigurationManager.DatabasePath);
                    engine.CreateDatabase();
                }

                // Repair with DeleteCorruptedRows keeps the database file and drops the rows it
                // cannot read.
                if (!engine.Verify())
                {
                    Log.Error("Database is corrupted.");
                    engine.Repair(null, RepairOption.DeleteCorruptedRows);
                }
            }
            catch (SqlCeException e)
            {
                Log.Error(e, "{methodName} error:", nameof(InitializeDatabase));
                // Rethrown so that OnStart's catch skips the language and application-service
                // steps.
                throw;
            }

            // Only registers the initializer. Entity Framework runs the migrations when a
            // KodoDataContext is first used in this app domain.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<KodoDataContext, Tallatix.Kodo.Model.Migrations.Configuration>());
        }

        void InitializeApplicationService()
        {
            ApplicationService.Instance.Start();
            // Both events let the application side stop the Windows service through Stop, which
            // ends in OnStop.
            ApplicationService.Instance.DeviceRemoved += DeviceRemoved;
            ApplicationService.Instance.OnStopService += StopService;
        }
        
        private void StopService()
        {
            Log.Information("Service has been stopped");
            Stop();
        }

        protected void DeviceRemoved()
        {
            Log.Information("Stopping service");
            Log.Information("Device has been removed and service will be stopped");
            LoggerHelper.StopLogger();
            Stop();
        }

        protected void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error((Exception) e.ExceptionObject, "Error on Service:");
            ApplicationService.Instance.Dispose();
        }

        protected override void OnStop()
        {
            ApplicationService.Instance.Dispose();
            Log.Information("Service stopped");
            base.OnStop();
        }

        protected void SetKodoLanguage()
        {
            try
            {
                using var unitOfWork = new UnitOfWork();
                var configurationService = new ConfigurationService(unitOfWork);
                Settings settings = configurationService.GetSettings();
                // Missing settings or an empty language leave the current culture unchanged.
                if (settings == null)
                    return;
                string lang = settings.Language;
                if (string.IsNullOrEmpty(lang))
                    return;
                // Sets the default culture for threads that have not set their own, and passes the
                // same name to the REST layer.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(lang);
                RestService.SetLanguage(lang);
            }
            catch (Exception e)
            {
                Log.Error(e, "{methodName} error:", nameof(SetKodoLanguage));
            }
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent before the base cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the installer's KodoServiceName so the service manager dispatches
        /// to this class.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.ServiceName = "KodoService";
        }
    }
}
