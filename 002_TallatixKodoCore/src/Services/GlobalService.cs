/*
 * Holds static state shared across the process: settings, client settings, run and availability
 * flags, protection state, and the locks callers take around them. Two setters have side effects.
 * Changing the protection state sends a notification. A change in TSM server availability notifies
 * the user, drops protection when the server is lost and runs OnReconnectToTsm when it returns.
 */
using System;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services
{
    public class GlobalService
    {
        /// <summary>
        /// Run by the IsTSMServerAvailable setter after a reconnect while _TSMlocker is held; it
        /// may be null.
        /// </summary>
        protected static Action OnReconnectToTsm;

        protected static bool IsKodoServerAvailable { get; set; } = true;

        /// <summary>
        /// Lock objects handed out by the getters below. Apart from _TSMlocker, nothing in this
        /// class takes them; callers lock them around their own access.
        /// </summary>
        private static readonly object _clientSettingsLocker = new object();

        private static readonly object _configurationServiceLocker = new object();

        private static readonly object _locker = new object();

        private static readonly object _TSMlocker = new object();

        private static ProtectionState _currentProtectionState = ProtectionState.UnProtected;

        private static bool _isTSMServerAvailable = true;

        public GlobalService()
        {
        }

        #region Public Methods and Operators

        public static string GetKodoServerAddress()
        {
            return Settings?.KodoServer;
        }

        /// <summary>
        /// Returns 0 when no client settings are loaded.
        /// </summary>
        public static long GetMaximumDownloadBytesPerSecond()
        {
            return ClientSettings?.MaximumDownloadBytesPerSecond ?? 0;
        }

        public static long GetMaximumUploadBytesPerSecond()
        {
            return ClientSettings?.MaximumUploadBytesPerSecond ?? 0;
        }
        #endregion

        #region Methods
        protected static object GetClientSettingsLocker()
        {
            return _clientSettingsLocker;
        }

        protected static object GetConfigurationServiceLocker()
        {
            return _configurationServiceLocker;
        }

        protected static object GetSettingsLocker()
        {
            return _locker;
        }
        #endregion

        #region Properties

        protected static ClientSettings ClientSettings { get; set; }

        /// <summary>
        /// The setter sends a notification only when the value actually changes, carrying the new
        /// state; it takes no lock.
        /// </summary>
        protected static ProtectionState CurrentProtectionState
        {
            get
            {
                return _currentProtectionState;
            }

            set
            {
                if (_currentProtectionState != value)
                {
                    _currentProtectionState = value;
                    NotificationService.Instance.SendNotification(new ProtectionStateChengedNotification(CurrentProtectionState));
                }
            }
        }

        protected static bool IsEventsConfigurated { get; set; }

        protected static bool IsRunning { get; set; }

        /// <summary>
        /// Sending is paused only in ProtectedDisable; every other state allows it.
        /// </summary>
        protected static bool IsSendingPaused
        {
            get
            {
                if (GlobalService.CurrentProtectionState == ProtectionState.ProtectedDisable)
                {
                    return true;
                }

                return false;
            }
        }

        protected static bool IsTSMRunning { get; set; }

        /// <summary>
        /// Reads take no lock, while writes compare and assign under _TSMlocker, so each transition
        /// notifies once. Going from true to false sends TSMConnectionError and sets protection to
        /// UnProtected, which sends its own notification if that changed the state. Going from
        /// false to true sends TSMReconnect and runs OnReconnectToTsm. Setting the current value
        /// does nothing.
        /// </summary>
        protected static bool IsTSMServerAvailable
        {
            get
            {
                return _isTSMServerAvailable;
            }

            set
            {
                lock (_TSMlocker)
                {
                    if (_isTSMServerAvailable != value)
                    {
                        _isTSMServerAvailable = value;

                        if (GlobalService.IsTSMServerAvailable == false)
                        {
                            NotificationService.Instance.SendNotification(new Notification(NotificationType.TSMConnectionError, NotificationCategory.KodoHistory));
                            GlobalService.CurrentProtectionState = ProtectionState.UnProtected;
                        }

                        if (_isTSMServerAvailable)
                        {
                            NotificationService.Instance.SendNotification(new Notification(NotificationType.TSMReconnect, NotificationCategory.KodoHistory));
                            OnReconnectToTsm?.Invoke();
                        }
                    }
                }
            }
        }

        protected static string PasswordCookie { get; set; }

        protected static Settings Settings { get; set; }

        #endregion
    }
}
