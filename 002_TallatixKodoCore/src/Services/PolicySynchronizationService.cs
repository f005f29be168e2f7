/*
 * Keeps local policy, connection, quota and bandwidth state in step with the server by logging in
 * once per pass. TrackBackupPolicyChanges starts a timer that runs PolicySynchronization every
 * minute unless sending is paused. A pass that obtains a policy updates the client bandwidth
 * settings and raises the quota and threshold events only on transitions. When any policy,
 * connection, encryption, API or temp-size value differs, it merges and saves Settings through a
 * new ConfigurationService and UnitOfWork. _isQuotaExceeded and _isThresholdExceed remember the
 * last state raised, and BackupCompleted resets both.
 */
using System;
using System.Threading;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Tsm;

namespace Tallatix.Kodo.Core.Services
{
    public class PolicySynchronizationService : GlobalService, IDisposable
    {
        /// <summary>
        /// Last state reported through QuotaExceededChanged. The event fires only when the server's
        /// flag differs from this value.
        /// </summary>
        private bool _isQuotaExceeded;
        /// <summary>
        /// Last state reported through ThresholdExceededChanged, kept the same way as the quota
        /// flag.
        /// </summary>
        private bool _isThresholdExceed;
        /// <summary>
        /// Stays null until TrackBackupPolicyChanges creates the timer; Dispose releases it.
        /// </summary>
        private Timer _timer;

        public PolicySynchronizationService()
        {
            _isQuotaExceeded = false;
            _isThresholdExceed = false;
        }

        public event Action<bool> QuotaExceededChanged;

        public event Action SettingsChanged;

        public event Action<bool> ThresholdExceededChanged;

        /// <summary>
        /// Clears both flags without raising events, so the next pass that still sees an exceeded
        /// quota or threshold raises true again.
        /// </summary>
        public void BackupCompleted()
        {
            _isQuotaExceeded = false;
            _isThresholdExceed = false;
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Runs one synchronization pass and logs and swallows every exception, so the timer
        /// callback does not throw. The pass ends early with no credentials, no reply, an error
        /// code, no content or no assigned policy.
        /// </summary>
        public void PolicySynchronization()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.ClientId) || string.IsNullOrEmpty(Settings.ClientSecret))
                {
                    return;
                }

                PolicyService policyService = new PolicyService(Settings.KodoServer, Settings.ClientId, Settings.ClientSecret);
                RestResponseObject<LoginResponse> loginResponse = policyService.Login();
                bool serverIsBackOnline = false;


                // A null reply counts as the server not answering. The notification and the
                // UnProtected state are set only on the change from available, so repeated
                // failures notify once.
                if (loginResponse == null)
                {
                    if (IsKodoServerAvailable)
                    {
                        NotificationService.Instance.SendNotification(new Notification(NotificationType.KODOServerIsNotResponding, NotificationCategory.KodoHistory, false));
                        IsKodoServerAvailable = false;
                        CurrentProtectionState = ProtectionState.UnProtected;
                    }

                    return;
                }

                // This only records that the server answered. An error code below still stops the
                // pass, after SettingsChanged for the return is raised.
                if (!IsKodoServerAvailable)
                {
                    NotificationService.Instance.SendNotification(new Notification(NotificationType.KODOServerIsResponding, NotificationCategory.KodoHistory, false));
                    IsKodoServerAvailable = true;
                    serverIsBackOnline = true;
                }

                // Content is checked here, so the code below reads loginResponse.Content only when
                // it is present.
                if (loginResponse.ErrorCode != KodoErrorCodes.OK || loginResponse.Content == null)
                {
                    if (serverIsBackOnline)
                    {
                        SettingsChanged.Invoke();
                    }

                    return;
                }

                ExcludePolicyLoginResponse policy = loginResponse.Content.ExcludePolicy;
                // Without a policy the pass ends before SetClientSettings, and SettingsChanged is
                // not raised even if the server has just come back.
                if (policy == null)
                {
                    Log.Debug("No backup policy assigned.");
                    return;
                }

                string nodeName = string.Empty;
                bool sslAdressChanged = false;
                bool isNoSslAdressChanged = false;
                bool isServerChanged = false;
                bool isNodeChanged = false;
                bool isApiChanged = false;
                bool isMaxTempSizeChanged = false;

                // UseKodoAPI is updated in memory at once, so the check below already uses the new
                // value when deciding whether to compare the Tsm connection fields.
                if (!Settings.UseKodoAPI.Equals(loginResponse.Content.FileTransferThroughAPIOnly))
                {
                    isApiChanged = true;
                    Settings.UseKodoAPI = loginResponse.Content.FileTransferThroughAPIOnly;
                }

                // The new limit is only flagged here; it is assigned after SaveSettings near the
                // end of the save block.
                if (Settings.MaxTempSize != loginResponse.Content.ExcludePolicy.TempSizeLimit)
                {
                    isMaxTempSizeChanged = true;
                }

                var connection = new ConnectionSettingsHelper(Settings, loginResponse.Content);

                // Tsm connection fields are compared only when transfer does not go through the
                // API. In API mode, all four flags stay false.
                if (!Settings.UseKodoAPI)
                {
                    nodeName = loginResponse.Content.TsmNode;
                    sslAdressChanged = connection.IsSSLAdressNeedUpdate();
                    isNoSslAdressChanged = connection.IsNoSSLAdressNeedUpdate();
                    isServerChanged = !Settings.Server.Equals(loginResponse.Content.TsmAddress);
                    // The node name is compared ignoring case, and an empty node name from the
                    // server never counts as a change.
                    isNodeChanged = !string.IsNullOrEmpty(nodeName) && !Settings.NodeName.Equals(nodeName, StringComparison.CurrentCultureIgnoreCase);
                }

                // Bandwidth settings are refreshed on every pass that gets this far, whether or
                // not anything else changed.
                SetClientSettings(policy);

                // For example, three passes reporting true, true and false raise true once and
                // then false once.
                if (policy.TotalDataQuotaExceeded)
                {
                    if (!_isQuotaExceeded)
                    {
                        QuotaExceededChanged?.Invoke(true);
                        _isQuotaExceeded = true;
                    }
                }
                else
                {
                    if (_isQuotaExceeded)
                    {
                        QuotaExceededChanged?.Invoke(false);
                        _isQuotaExceeded = false;
                    }
                }

                // The threshold counts only while the quota is not exceeded. Crossing into an
                // exceeded quota therefore raises ThresholdExceededChanged(false) if it had been
                // true.
                if (policy.TotalDataWarningThresholdExceeded && !policy.TotalDataQuotaExceeded)
                {
                    if (!_isThresholdExceed)
                    {
                        ThresholdExceededChanged?.Invoke(true);
                        _isThresholdExceed = true;
                    }
                }
                else
                {
                    if (_isThresholdExceed)
                    {
                        ThresholdExceededChanged?.Invoke(false);
                        _isThresholdExceed = false;
                    }
                }

                DateTime policyChangeDateTime = DateTimeHelper.ConvertMilisecondToDateTime(policy.ModificationTime);
                // UpdateBackupPolicy writes the server time into ModificationDate, so after a save
                // the next pass finds no change unless the server time moves.
                bool policyChanged = !Settings.ModificationDate.TruncateMiliseconds().Equals(policyChangeDateTime.TruncateMiliseconds());

                bool encryptionPolicyChange = false;
                // A missing EncryptionSettings counts as a change, which sends the pass into the
                // save block where the object is created.
                if (Settings.EncryptionSettings == null || Settings.EncryptionSettings.UseEncryption != loginResponse.Content.Encrypted || Settings.EncryptionSettings.EncryptionAllowed != loginResponse.Content.ExcludePolicy.EncryptionAllowed)
                {
                    encryptionPolicyChange = true;
                }

                if (policyChanged || isNodeChanged || isNoSslAdressChanged || sslAdressChanged || isServerChanged || encryptionPolicyChange || isApiChanged || isMaxTempSizeChanged)
                {
                    // Every pass that changes settings uses its own UnitOfWork, which is disposed
                    // when the using block ends.
                    lock (GetSettingsLocker())
                    {
                        using (UnitOfWork unitOfWork = new UnitOfWork())
                        {
                            ConfigurationService configurationService = new ConfigurationService(unitOfWork);
                            // UpdateBackupPolicy swallows its own errors, so a malformed rule list
                            // does not stop the connection updates and the save below.
                            Settings = configurationService.UpdateBackupPolicy(Settings, policy);
                            if (!Settings.UseKodoAPI)
                            {
                                if (!string.IsNullOrEmpty(loginResponse.Content.TsmAddress))
                                {
                                    Settings.Server = loginResponse.Content.TsmAddress;
                                }

                                if (!string.IsNullOrEmpty(nodeName))
                                {
                                    Settings.NodeName = nodeName;
                                }

                                if (sslAdressChanged)
                                {
                                    bool isAdded = false;
                                    // Unlike SetConfigurationFromServer, a matching timestamp
                                    // still applies the SSL port. A failed certificate add clears
                                    // sslAdressChanged, so that change alone no longer triggers
                                    // the session rebuild.
                                    if (loginResponse.Content.TsmSslCertTs != Settings.TsmSslCertTs)
                                    {
                                        isAdded = connection.AddSSLCertToDB();
                                    }

                                    if (isAdded || loginResponse.Content.TsmSslCertTs == Settings.TsmSslCertTs)
                                    {
                                        Settings.TsmSslCertTs = loginResponse.Content.TsmSslCertTs;
                                        Settings.Port = loginResponse.Content.TsmSslPort.Value;
                                    }
                                    else
                                    {
                                        sslAdressChanged = false;
                                    }
                                }

                                // Runs after the SSL branch, so when both flags are set the plain
                                // port and a null timestamp win.
                                if (isNoSslAdressChanged)
                                {
                                    Settings.Port = loginResponse.Content.TsmPort.Value;
                                    Settings.TsmSslCertTs = null;
                                }
                            }

                            Settings.DeviceGuid = loginResponse.Content.DeviceGuid;

                            if (Settings.EncryptionSettings == null)
                            {
                                Settings.EncryptionSettings = new Model.Storage.EncryptionSettings();
                            }

                            Settings.EncryptionSettings.UseEncryption = loginResponse.Content.Encrypted;
                            Settings.EncryptionSettings.EncryptionAllowed = loginResponse.Content.ExcludePolicy.EncryptionAllowed;


                            Settings = configurationService.SaveSettings(Settings);


                            // The Tsm session is reinitialised after the save when the port mode
                            // changed or transfer switched from the API to Tsm.
                            if (sslAdressChanged || isNoSslAdressChanged || (isApiChanged && !Settings.UseKodoAPI))
                            {
                                TsmSessionProvider.Instance?.Dispose();
                                TsmSessionProvider.Instance.Init();
                            }

                            if (encryptionPolicyChange)
                            {
                                NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.EncryptionPolicyHasBeenChanged, "", KodoMessageType.Info, NotificationCategory.KodoHistory));
                            }

                            // Sent on every pass that enters the save block while encryption is on
                            // but not allowed, not only when the flags change.
                            if (Settings.EncryptionSettings.UseEncryption && !Settings.EncryptionSettings.EncryptionAllowed)
                            {
                                NotificationService.Instance.SendNotification(new Notification(NotificationType.EncryptionPoliceConflict, NotificationCategory.KodoHistory, false));
                            }

                            // Assigned after SaveSettings and then passed to TempDirHelper.
                            Settings.MaxTempSize = loginResponse.Content.ExcludePolicy.TempSizeLimit;
                            TempDirHelper.SetMaxTempSize(Settings.MaxTempSize);

                            SettingsChanged.Invoke();

                        }

                        // Returns from inside the lock and skips the back-online check below,
                        // since SettingsChanged has already been raised.
                        return;
                    }
                }

                if (serverIsBackOnline)
                {
                    SettingsChanged.Invoke();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Policy Synchronization");
            }
        }

        /// <summary>
        /// The first tick comes one minute after this call and then every minute. Ticks while
        /// IsSendingPaused is set are skipped, not queued. Callbacks run on thread-pool threads, so
        /// a new one can start while a previous pass is still running.
        /// </summary>
        public void TrackBackupPolicyChanges()
        {
            _timer = new Timer((x) =>
            {
                if (!IsSendingPaused)
                {
                    this.PolicySynchronization();
                }
            }, null, new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0));
        }

        /// <summary>
        /// Policy bandwidth values overwrite the stored ones unless the policy allows user changes
        /// and the user has made them. For example, allowed and changed keeps the user's limits,
        /// while not allowed resets them and clears IsBandwidthChangedByUser. Errors are logged and
        /// swallowed, so the pass continues.
        /// </summary>
        private void SetClientSettings(ExcludePolicyLoginResponse policy)
        {
            try
            {
                lock (GetClientSettingsLocker())
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork())
                    {
                        var service = new ConfigurationService(unitOfWork);
                        Model.Configuration.ClientSettings clientSettings = service.GetClientSettings();
                        if (clientSettings == null)
                        {
                            clientSettings = new Model.Configuration.ClientSettings();
                        }
                        if (!policy.BandwidthSettingsModificationAllowed || !clientSettings.IsBandwidthChangedByUser)
                        {
                            clientSettings.IsUserAllowToChangeBandwidth = policy.BandwidthSettingsModificationAllowed;
                            clientSettings.MaximumDownloadBytesPerSecond = policy.MaxDownloadSpeed;
                            clientSettings.MaximumUploadBytesPerSecond = policy.MaxUploadSpeed;
                            clientSettings.IsBandwidthChangedByUser = false;
                            // The saved result also replaces the inherited ClientSettings; when
                            // the user's values are kept, that property is left untouched.
                            ClientSettings = service.SaveClientSettings(clientSettings);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SetClientSettings error:");
            }
        }
    }
}
