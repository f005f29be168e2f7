/*
 * Holds the engine as a single instance. Start loads settings, builds the change tracker, the
 * synchronization services and the backup queue, and wires their events so changes they report
 * land in the queue. License, login, policy, network and API events are fanned back out to the
 * parts through ConfigurationChanged and similar methods. Start, StartLocalServices and Dispose
 * share one lock. Dispose unhooks the static events and stops each part in its own try block.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Tsm;
using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace Tallatix.Kodo.Core.Services
{
    /// <summary>
    /// Creates the engine, joins its parts to each other and to the local API, and stops them again.
    /// </summary>
    public class ApplicationService : LogService, IDisposable
    {
        /// <summary>
        /// Lazy creates the instance on the first read of Instance, thread-safely by default; the
        /// private constructor keeps it the only one.
        /// </summary>
        private static readonly Lazy<ApplicationService> _instance = new Lazy<ApplicationService>(() => new ApplicationService());

        /// <summary>
        /// Keeps Start, StartLocalServices and Dispose from interleaving, so a shutdown cannot run
        /// halfway through wiring.
        /// </summary>
        private readonly object _locker = new object();

        private ApiService _apiService;

        private IBackupQueueService _backupQueue;

        private FileSystemChangeTrackerService _changeTracker;

        private EmailSynchronizationService _emailSynchronization;

        private EventSynchronizationService _eventSynchronization;

        private FileSynchronizationService _fileSynchronization;

        private PolicySynchronizationService _policySynchronization;

        private LoginService _reloginService;

        /// <summary>
        /// One-shot timer that ends a timed pause; null when sending is not paused or the pause has
        /// no end.
        /// </summary>
        private Timer _pauseTimer;

        private ApplicationService()
        {
        }

        public event Action DeviceRemoved;

        public event Action OnStopService;

        public static ApplicationService Instance => _instance.Value;

        /// <summary>
        /// True when the storage-manager client library can be loaded.
        /// </summary>
        public static bool CheckTSMLibrary()
        {
            // Type.GetType with an assembly-qualified name tries to load that assembly and returns
            // null when the type or assembly cannot be found.
            if (Type.GetType("Tallatix.TsmApi.Net.TsmObject, Tallatix.TsmApi.Net") != null)
                return true;
            Log.Error("TSM library is missing");
            NotificationService.Instance.SendNotification(new Notification(NotificationType.MissingTSMLibrary, NotificationCategory.KodoHistory));
            return false;
        }

        public void Start()
        {
            lock (_locker)
            {
                // This unit of work serves only to read the stored settings and is disposed before
                // any service is built.
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    // Defaults stand in when nothing is stored, so later code reads Settings and
                    // ClientSettings without null checks.
                    Settings = configurationService.GetSettings() ?? new Settings();
                    ClientSettings = configurationService.GetClientSettings() ?? new ClientSettings();
                }

                TempDirHelper.SetMaxTempSize(Settings.MaxTempSize);
                // Must be set before the ConfigurationChanged call at the end of Start, which
                // returns at once while IsRunning is false.
                IsRunning = true;

                TempDirHelper.SetUnProtected = () => CurrentProtectionState = ProtectionState.UnProtected;
                OnReconnectToTsm = ConfigurationChanged;
                // These are static events; Dispose detaches the same method groups, but a second
                // Start without Dispose would attach them twice.
                LoginService.LicenseValidChange += LicenseValidChanged;
                LoginService.DeviceRemoved += LoginDeviceRemoved;
                LoginService.PasswordChanged += PasswordChanged;
                // Builds the relogin service from the server and credentials just loaded.
                RegisterRelogin();

                _changeTracker = new FileSystemChangeTrackerService();
                _fileSynchronization = new FileSynchronizationService();
                _emailSynchronization = new EmailSynchronizationService();
                _eventSynchronization = new EventSynchronizationService();
                _policySynchronization = new PolicySynchronizationService();
                // The queue exists before the handlers below are attached. Those lambdas read
                // _backupQueue each time they fire, so a queue replaced later by SettingsChanged
                // still receives changes.
                CreateBackupQueue();

                _changeTracker.FileSystemChanged += change => _backupQueue.EnqueueFile(change, false);
                _fileSynchronization.FileSystemChanged += change => _backupQueue.EnqueueFile(change, false);
                _fileSynchronization.SynchronizationStarted += SynchronizationStarted;
                _fileSynchronization.SynchronizationFinished += () => _backupQueue.FileSynchronizationCompleted();
                _emailSynchronization.FileSystemChanged += change => _backupQueue.EnqueueFile(change, false);
                _emailSynchronization.EmailSynchronizationStarted += () => _backupQueue.EmailSynchronizationStarted();
                _emailSynchronization.EmailSynchronizationCompleted += () => _backupQueue.EmailSynchronizationCompleted();
                _policySynchronization.QuotaExceededChanged += QuotaExceeded;
                _policySynchronization.ThresholdExceededChanged += ThresholdExceeded;
                _policySynchronization.SettingsChanged += SettingsChanged;
                NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;

                // StartLocalServices reuses this instance and opens it; it creates its own only
                // when Start never got this far.
                _apiService = new ApiService();
                _apiService.ConfigurationChanged += ConfigurationChanged;
                // These are delegate properties, not events, so assigning them replaces any
                // earlier handler.
                _apiService.OnLogout = Logout;
                _apiService.OnStopService = () => OnStopService?.Invoke();
                _apiService.PauseSending = PauseSending;
                _apiService.UnPauseSending = UnPauseSending;

                // The first push of the configuration, now that every part exists and IsRunning is
                // true.
                ConfigurationChanged();
                _policySynchronization.TrackBackupPolicyChanges();
                new UpdateService().CheckLastVersion();
            }
        }

        /// <summary>
        /// Opens the local API; runs after a failed Start as well, so the desktop client can still connect.
        /// </summary>
        public void StartLocalServices()
        {
            lock (_locker)
            {
                // In this case the new ApiService has none of the handlers Start attaches.
                if (_apiService == null)
                    _apiService = new ApiService();
                _apiService.Open();
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                // Cleared first, so a ConfigurationChanged that arrives during shutdown returns at
                // once.
                IsRunning = false;
                LoginService.LicenseValidChange -= LicenseValidChanged;
                LoginService.DeviceRemoved -= LoginDeviceRemoved;
                LoginService.PasswordChanged -= PasswordChanged;
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
                _reloginService?.UnregistryAuthorizedFailure();
                _reloginService = null;
                _pauseTimer?.Dispose();
                _pauseTimer = null;

                // Each part is disposed inside Stop, so one part's exception is logged and the
                // remaining parts still stop, in the order shown.
                Stop(() => _policySynchronization?.Dispose());
                Stop(() => _eventSynchronization?.Dispose());
                Stop(() => _emailSynchronization?.Dispose());
                Stop(() => _fileSynchronization?.Dispose());
                Stop(() => _changeTracker?.Dispose());
                Stop(() => _backupQueue?.Dispose());
                Stop(() => TsmSessionProvider.Instance?.Dispose());
                Stop(() => _apiService?.Dispose());
                // Nulling the fields makes handlers that still fire skip those parts through their
                // ?. calls.
                _policySynchronization = null;
                _eventSynchronization = null;
                _emailSynchronization = null;
                _fileSynchronization = null;
                _changeTracker = null;
                _backupQueue = null;
                _apiService = null;
            }
        }

        /// <summary>
        /// Swallows any exception from the dispose action after logging it.
        /// </summary>
        private static void Stop(Action dispose)
        {
            try
            {
                dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on stopping application service:");
            }
        }

        private void CreateBackupQueue()
        {
            // The cast gives both branches of the conditional the interface type.
            _backupQueue = Settings.UseKodoAPI ? new BackupQueueServiceByKodo() : (IBackupQueueService)new BackupQueueService();
            _backupQueue.BackupCompleted += BackupCompleted;
        }

        private void ConfigurationChanged()
        {
            // Returns until Start sets IsRunning and again once Dispose clears it, so events in
            // those windows are ignored.
            if (!IsRunning)
                return;
            _changeTracker?.ConfigurationChanged();
            _fileSynchronization?.ConfigurationChanged();
            _emailSynchronization?.ConfigurationChanged();
            _eventSynchronization?.ConfigurationChanged();
            _backupQueue?.ConfigurationChanged();
        }

        /// <summary>
        /// A policy may switch between the storage manager and the API-only transfer; the queue follows it.
        /// </summary>
        private void SettingsChanged()
        {
            // Example: the queue is a BackupQueueService and a policy turns UseKodoAPI on. The
            // check compares false with true, so the old queue is disposed, a
            // BackupQueueServiceByKodo is created and a notification carrying true is sent. When
            // the types already match, only ConfigurationChanged runs.
            if (_backupQueue != null && (_backupQueue is BackupQueueServiceByKodo) != Settings.UseKodoAPI)
            {
                _backupQueue.Dispose();
                CreateBackupQueue();
                NotificationService.Instance.SendNotification(new BooleanNotification(Settings.UseKodoAPI, NotificationType.BackupApiHasBeenChange, NotificationCategory.None));
            }
            ConfigurationChanged();
        }

        private void RegisterRelogin()
        {
            // The old service unregisters first, so only one relogin service stays registered for
            // authorization failures.
            _reloginService?.UnregistryAuthorizedFailure();
            _reloginService = new LoginService(Settings.KodoServer, Settings.ClientId, Settings.ClientSecret);
            _reloginService.RegistryAuthorizedFailure();
        }

        private void LicenseValidChanged(bool isValid, KodoErrorCodes errorCode)
        {
            // Settings are changed and saved under the shared settings lock, and Settings is
            // replaced by the saved result.
            lock (GetSettingsLocker())
            {
                // Saves only when the license flag actually changes, so a repeated event with the
                // same value writes nothing.
                if (Settings != null && Settings.ValidLicence != isValid)
                {
                    Settings.ValidLicence = isValid;
                    using (var unitOfWork = new UnitOfWork())
                    {
                        Settings = new ConfigurationService(unitOfWork).SaveSettings(Settings);
                    }
                }
            }

            if (!isValid)
            {
                NotificationType type;
                // The error code is matched to a NotificationType by name; when no member name
                // matches, no notification is sent.
                if (Enum.TryParse(errorCode.ToString(), out type))
                    NotificationService.Instance.SendNotification(new Notification(type, NotificationCategory.KodoHistory, true));
            }
            ConfigurationChanged();
        }

        private void LoginDeviceRemoved()
        {
            NotificationService.Instance.SendNotification(new Notification(NotificationType.DeviceRemoved, NotificationCategory.KodoHistory));
            DeviceRemoved?.Invoke();
        }

        private void PasswordChanged()
        {
            NotificationService.Instance.SendNotification(new Notification(NotificationType.PassowrdChanged, NotificationCategory.KodoHistory));
        }

        private void Logout()
        {
            lock (GetSettingsLocker())
            {
                // The stored credentials are cleared and saved, so the RegisterRelogin call that
                // follows builds its service with a null id and secret.
                Settings.ClientId = null;
                Settings.ClientSecret = null;
                using (var unitOfWork = new UnitOfWork())
                {
                    Settings = new ConfigurationService(unitOfWork).SaveSettings(Settings);
                }
            }
            RegisterRelogin();
            NotificationService.Instance.SendNotification(new Notification(NotificationType.LoggedOut, NotificationCategory.KodoHistory));
            ConfigurationChanged();
        }

        private void SynchronizationStarted()
        {
            // Marks the device as backing up before the notification goes out.
            CurrentProtectionState = ProtectionState.BackupInProgres;
            NotificationService.Instance.SendNotification(new Notification(NotificationType.BackupStarted, NotificationCategory.KodoHistory));
        }

        private void BackupCompleted()
        {
            _emailSynchronization?.BackupCompleted();
            _policySynchronization?.BackupCompleted();
            NotificationService.Instance.SendNotification(new Notification(NotificationType.BackupCompleted, NotificationCategory.KodoHistory));
        }

        private void QuotaExceeded(bool isExceeded)
        {
            // The queue and both synchronizers get the flag either way, but a notification is sent
            // only when the quota is exceeded.
            _backupQueue?.QuotaExceeded(isExceeded);
            _fileSynchronization?.QuotaExceeded(isExceeded);
            _emailSynchronization?.QuotaExceeded(isExceeded);
            if (isExceeded)
                NotificationService.Instance.SendNotification(new Notification(NotificationType.QuotaExceeded, NotificationCategory.KodoHistory));
        }

        private void ThresholdExceeded(bool isExceeded)
        {
            _backupQueue?.ThresholdExceeded(isExceeded);
            _fileSynchronization?.ThresholdExceeded(isExceeded);
            _emailSynchronization?.ThresholdExceeded(isExceeded);
            if (isExceeded)
                NotificationService.Instance.SendNotification(new Notification(NotificationType.ThresholdExceeded, NotificationCategory.KodoHistory));
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Only the queue and file synchronization are told about network changes.
            _backupQueue?.NetworkAvailabilityChanged(e.IsAvailable);
            _fileSynchronization?.NetworkAvailabilityChanged(e.IsAvailable);
        }

        /// <summary>
        /// int.MaxValue pauses until the next start.
        /// </summary>
        private void PauseSending(int milliseconds)
        {
            // Disposing the earlier timer makes a new pause replace a running one instead of
            // adding a second timer.
            _pauseTimer?.Dispose();
            CurrentProtectionState = ProtectionState.ProtectedDisable;
            // Example: 60000 creates a timer that fires once after 60 seconds and calls
            // UnPauseSending; the Timeout.Infinite period keeps it from repeating. With
            // int.MaxValue no timer is made, and only an explicit UnPauseSending ends the pause.
            if (milliseconds != int.MaxValue)
                _pauseTimer = new Timer(_ => UnPauseSending(), null, milliseconds, Timeout.Infinite);
        }

        private void UnPauseSending()
        {
            _pauseTimer?.Dispose();
            _pauseTimer = null;
            // Sets Protected whatever the state was before, then pushes the configuration to every
            // part again.
            CurrentProtectionState = ProtectionState.Protected;
            ConfigurationChanged();
        }
    }
}
