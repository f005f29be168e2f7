/*
 * Acts as the shell view model. It creates the child view models for overview, upgrade, backup
 * policy, settings, user profile and restore, and switches between them through CurrentViewIndex,
 * whose setter initializes the selected child. A long-running task started in the constructor
 * polls the service through GetNotifications. Each notification becomes a view switch, a child
 * update or a NotificationReceived event for the host. OnInitView must run before the overview,
 * upgrade or policy views are selected, since it creates them and fetches the user data from the
 * service. Disposal cancels the polling loop and disposes the upgrade child.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Mvvm.Configuration;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Tallatix.Kodo.Core.Mvvm.Restore;
using Tallatix.Kodo.Core.Mvvm.Enums;

namespace Tallatix.Kodo.Core.Mvvm
{
    // Warning! Try not to change private member namespaces
    public class ApplicationViewModel : ViewModel
    {
        #region Private data fields

        private BackupPolicyViewModel _backupPolicyViewModel;
        /// <summary>
        /// Source of the token that stops the polling loop; it is cancelled in OnDispose.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        private ViewType _currentViewIndex;
        /// <summary>
        /// Set after a failed poll and cleared by the next successful one, which then re-reads the
        /// protection state. It also keeps the service check and the Error notification from
        /// repeating on every failure in a row.
        /// </summary>
        private bool _isServiceDown;
        private string _login;
        private OverviewViewModel _overviewViewModel;
        private RestoreViewModel _restoreViewModel;
        /// <summary>
        /// Close window emitter
        /// </summary>
        public event Action CloseWindow;
        /// <summary>
        /// Earliest time the next "service not available" error may be logged; starting at MinValue
        /// lets the first failure log at once.
        /// </summary>
        private DateTime _nextServiceErrorLog = DateTime.MinValue;
        private SettingsViewModel _settingsViewModel;
        private UpgradeViewModel _upgradeViewModel;
        private string _userName;
        private byte[] _userPhoto;
        private UserProfileViewModel _userProfileViewModel;

        #endregion

        #region Public notification events

        /// <summary>
        /// Notification emitter
        /// </summary>
        public event Action<Notification> NotificationReceived = delegate { };

        /// <summary>
        /// Show emitter
        /// </summary>
        public event Action ShowWindow = delegate { };

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes new instance of ApplicationViewModel type.
        /// </summary>
        public ApplicationViewModel()
        {
            // Assigned to the field, not the property, so LoadView does not run here;
            // OverviewViewModel is still null and LoadView would dereference it.
            _currentViewIndex = ViewType.OverviewViewType;
            UserProfileClicked = new RelayCommand(ShowUserProfile);
            Logout = new RelayCommand(OnLogout);
            // Must exist before CheckForNotifications, which reads its Token right away.
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();

            _isServiceDown = false;

            // Polling starts before OnInitView, so early notifications find the child view models
            // still null and the null checks in GetNotifications skip them.
            CheckForNotifications();
        }

        #endregion Constructors

        #region Public members

        /// <summary>
        /// Synchronize view status when exit was done from tray
        /// </summary>
        /// <param name="status"></param>
        public void ChangeStatusByTray(ProtectionState status)
        {
            // Before OnInitView has created the overview, the tray status is dropped.
            if (OverviewViewModel != null)
                OverviewViewModel.OnProtectedStatusChange(status);
        }

        #endregion

        #region Check and notification methods

        protected void CheckForNotifications()
        {
            // The token is passed both as the task state and as the cancellation token.
            // LongRunning asks the scheduler for a dedicated thread, since the loop does not
            // return until cancelled.
            Task.Factory.StartNew(t =>
            {
                System.Threading.CancellationToken ct = (System.Threading.CancellationToken)t;

                // Cancellation is only seen between calls, so after Cancel the loop can still
                // finish one GetNotifications call, including its 60-second sleep.
                while (!ct.IsCancellationRequested)
                {
                    // Each call fetches at most one notification; only the failure path sleeps, so
                    // successful polls follow one another without a delay.
                    GetNotifications();
                }
            }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Fetches one pending notification and dispatches it by type. Every branch returns after
        /// handling its own type, and only unknown types reach the fallthrough at the bottom.
        /// Polling starts in the constructor, so a notification that arrives before the view
        /// subscribes reaches no one.
        /// </summary>
        protected void GetNotifications()
        {
            try
            {
                // A new proxy is opened and disposed for every poll.
                using (var proxy = new ApiProxyService())
                {
                    proxy.Connect();

                    var pendingData = proxy.GetNotification();

                    // First success after an outage gives the overview a fresh protection state,
                    // replacing the UnProtected set in the catch block. This runs before the null
                    // check, so it happens even when no notification is pending.
                    if (_isServiceDown)
                    {
                        _isServiceDown = false;
                        // Connect is called a second time on the same proxy before the state
                        // query.
                        proxy.Connect();
                        var state = proxy.GetProtectedState();
                        if (OverviewViewModel != null)
                        {
                            OverviewViewModel.OnProtectedStatusChange(state);
                        }
                    }

                    if (pendingData == null)
                        return;

                    // KodoMessage, BackupStarted and both server-responding types are only
                    // forwarded to the host.
                    if (pendingData.NotificationType == NotificationType.KodoMessage)
                    {
                        NotificationReceived(pendingData);
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.RestoreFolder)
                    {
                        // The window is shown even when the restore view model is null and no view
                        // switch follows.
                        ShowWindow();
                        if (RestoreViewModel != null)
                        {
                            // The path is set before the switch so it is in place when LoadView
                            // calls RestoreViewModel.InitView(true).
                            RestoreViewModel.SetPath(((RestoreFolderNotification)pendingData).Path);
                            CurrentViewIndex = ViewType.RestoreViewType;
                        }
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.ProtectionStateChenged)
                    {
                        // The is check guards the cast; a notification with this type but another
                        // class is ignored.
                        if (OverviewViewModel != null && pendingData is ProtectionStateChengedNotification)
                            OverviewViewModel.OnProtectedStatusChange((pendingData as ProtectionStateChengedNotification).ProtectionState);
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.BackupCompleted)
                    {
                        // The overview is refreshed before subscribers hear of the completed
                        // backup.
                        if (OverviewViewModel != null)
                            OverviewViewModel.ActualizeDate();

                        NotificationReceived(pendingData);
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.BackupStarted)
                    {
                        NotificationReceived(pendingData);
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.EncryptionPasswordRequired ||
                        pendingData.NotificationType == NotificationType.EncryptionPoliceConflict)
                    {
                        // Order: the window is shown, the settings view is selected, then the host
                        // is told. ShowSettingsView skips the switch if settings are not loaded or
                        // are already current.
                        ShowWindow();
                        ShowSettingsView();
                        NotificationReceived(pendingData);
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.ShowWindow)
                    {
                        ShowWindow();
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.KODOServerIsNotResponding)
                    {
                        NotificationReceived(pendingData);
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.KODOServerIsResponding)
                    {
                        NotificationReceived(pendingData);
                        return;
                    }

                    // Refreshes the overview without raising any event to the host.
                    if (pendingData.NotificationType == NotificationType.RefreshOverview)
                    {
                        if (OverviewViewModel != null)
                            OverviewViewModel.ActualizeDate();

                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.ClientUpdateSuccesfull)
                    {
                        NotificationReceived(pendingData);
                        // ConfirmActualization opens its own proxy and logs its own errors, so a
                        // failed confirmation does not reach this catch block or the 60-second
                        // sleep.
                        ConfirmActualization();
                        return;
                    }

                    if (pendingData.NotificationType == NotificationType.BackupApiHasBeenChange)
                    {
                        // The replacement restore view model needs the boolean Value. Any other
                        // notification class skips the rebuild but is still forwarded.
                        var apiNotification = pendingData as BooleanNotification;

                        if (apiNotification != null)
                        {
                            // The view moves to the overview first, so the new restore view model
                            // is not the current view. It is not initialized until the restore
                            // view is selected again, since InitView only runs from the
                            // CurrentViewIndex setter.
                            CurrentViewIndex = ViewType.OverviewViewType;
                            RestoreViewModel = new RestoreViewModel(string.Empty, apiNotification.Value);
                            ConfirmActualization();
                        }
                        NotificationReceived(pendingData);
                        return;
                    }

                    // Only notification types with no branch above reach this line.
                    NotificationReceived(pendingData);
                    _isServiceDown = false;
                }
            }
            catch (Exception ex)
            {
                // Only these two exception types go to the throttled log. With the 15-minute step,
                // failures at minutes 0, 5 and 16 are logged at 0 and 16 only.
                if (ex is EndpointNotFoundException || ex is CommunicationObjectFaultedException)
                {
                    if (DateTime.Now > _nextServiceErrorLog)
                    {
                        Log.Error("!!! Kodo Service is not available !!!");
                        _nextServiceErrorLog = DateTime.Now.AddMinutes(15);
                    }
                }

                // Any exception, not only the two above, runs this block once per outage. If the
                // Windows service is not running, the host gets an Error notification and the
                // overview shows UnProtected.
                if (!_isServiceDown)
                {
                    if (!WindowsServiceManager.IsServiceUpAndRunning())
                    {
                        NotificationReceived(new Notification(NotificationType.Error, NotificationCategory.None, false));
                        if (OverviewViewModel != null)
                        {
                            OverviewViewModel.OnProtectedStatusChange(ProtectionState.UnProtected);
                        }
                    }
                    // Set even when the Windows service is running, so the next successful poll
                    // still re-reads the protection state.
                    _isServiceDown = true;
                }

                // Blocks the polling thread for one minute before the loop retries.
                System.Threading.Thread.Sleep(60000);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Called from the CurrentViewIndex setter each time a view is selected, even when it is
        /// the view already shown.
        /// </summary>
        protected void LoadView(ViewType idx)
        {
            switch (idx)
            {
                case ViewType.UserProfileType:
                    if (UserProfileViewModel != null)
                        UserProfileViewModel.InitView(true);
                    break;
                case ViewType.SettingsViewType:
                    if (SettingsViewModel != null)
                        SettingsViewModel.InitView(true);
                    break;
                case ViewType.OverviewViewType:
                    // Overview, upgrade and policy are not null-checked here. Switching to them
                    // before OnInitView has created them throws NullReferenceException. The
                    // restore view is created last in OnInitView, so it stays null if the service
                    // call fails.
                    OverviewViewModel.InitView(true);
                    break;
                case ViewType.RestoreViewType:
                    if (RestoreViewModel != null)
                        RestoreViewModel.InitView(true);
                    break;
                case ViewType.UpgradeViewType:
                    // The upgrade view is the only one initialized with false.
                    this.UpgradeViewModel.InitView(false);
                    break;

                case ViewType.BackupPolicyViewType:
                    this.BackupPolicyViewModel.InitView(true);
                    break;
                // View types without a case are selected without any initialization.
                default:
                    return;
            }
        }

        protected override void OnDispose()
        {
            // Cancelled first so the polling loop stops after its current call.
            _cancellationTokenSource.Cancel();
            this.UpgradeViewModel.Dispose();
            base.OnDispose();
        }

        /// <summary>
        /// Starts loading data of a ViewModel instance.
        /// </summary>
        protected override void OnInitView()
        {
            // IsLoading stays true through the service calls below. It is cleared even when they
            // fail, since the catch does not rethrow.
            IsLoading = true;
            try
            {
                // These three are created before any service call. They exist even when the
                // service is unreachable, and the final switch to the overview can initialize it.
                this.UpgradeViewModel = new UpgradeViewModel();
                OverviewViewModel = new OverviewViewModel();
                BackupPolicyViewModel = new BackupPolicyViewModel();

                OverviewViewModel.ShowPolicyView += ShowPolicyView;

                // A non-forced upgrade switches to the upgrade view. Both cases raise an
                // UpgradeRequried notification carrying the flag, so the host can tell them apart.
                this.UpgradeViewModel.UpgradeRequired += (forceInstallation) =>
                {
                    if (!forceInstallation)
                        CurrentViewIndex = ViewType.UpgradeViewType;
                    NotificationReceived(new BooleanNotification(forceInstallation, NotificationType.UpgradeRequried, NotificationCategory.KodoHistory, false));
                };
                // Assigned, not subscribed, so this replaces any earlier handler.
                this.UpgradeViewModel.StartForceUpgrade = OnStartForceUpgrade;

                this.UpgradeViewModel.PackageInstalled += () =>
                {
                    // CurrentDispatcher belongs to the thread raising PackageInstalled, so
                    // CloseWindow runs synchronously on that thread.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        CloseWindow();
                    });
                };

                using (var proxy = new ApiProxyService())
                {
                    proxy.Connect();

                    // The first read only supplies the server for the settings view.
                    var configuration = proxy.GetConfiguration();

                    SettingsViewModel = new SettingsViewModel(configuration.KodoServer);

                    SettingsViewModel.SettingsSaved += () =>
                    {
                        CurrentViewIndex = ViewType.OverviewViewType;
                    };

                    // The configuration is read again after the photo refresh so Login, UserName
                    // and the photo come from the refreshed data.
                    proxy.RefreshUserPhoto();
                    configuration = proxy.GetConfiguration();
                    Login = configuration.UserName;
                    UserName = configuration.UserFullName;
                    UserPhoto = configuration.UserPhoto;
                    UserProfileViewModel = new UserProfileViewModel(configuration.UserPhoto);
                    // Created last; if any call above throws, this and any child not yet created
                    // stay null, and the null-checked branches skip them.
                    RestoreViewModel = new RestoreViewModel(string.Empty, configuration.UseKodoAPI);
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the user sees whatever children were created.
                Log.Error(ex, "Error: KODO service is not responding");
            }

            IsLoading = false;
            // Runs LoadView for the overview, which relies on OverviewViewModel created at the
            // start of the try.
            CurrentViewIndex = ViewType.OverviewViewType;
        }

        protected void ShowSettingsView()
        {
            // The inequality check keeps a repeated request from reloading the settings view,
            // since the setter reloads on every assignment.
            if (SettingsViewModel != null && CurrentViewIndex != ViewType.SettingsViewType)
                CurrentViewIndex = ViewType.SettingsViewType;
        }

        protected void ShowUserProfile()
        {
            // Not guarded, so clicking again re-runs UserProfileViewModel.InitView(true).
            CurrentViewIndex = ViewType.UserProfileType;
        }

        /// <summary>
        /// Reports to the service that a client update or API change has been applied; errors are
        /// logged and swallowed.
        /// </summary>
        private void ConfirmActualization()
        {
            try
            {
                using (var proxy = new ApiProxyService())
                {
                    proxy.Connect();
                    proxy.ConfirmActualization();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConfirmActualization error: ");
            }
        }

        private void OnLogout()
        {
            // Logout makes no service call here; the host acts on the SendLogout notification.
            NotificationReceived(new Notification(NotificationType.SendLogout, NotificationCategory.KodoHistory, false));
        }

        /// <summary>
        /// Runs on a background task. Sending is paused for Int32.MaxValue, the largest value the
        /// call accepts, and the updated protection state is shown. It then waits 15 seconds, then
        /// polls every 2 seconds until any running restore finishes, and only then upgrades.
        /// </summary>
        private void OnStartForceUpgrade()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (var proxy = new ApiProxyService())
                    {
                        proxy.Connect();
                        proxy.PausingSendingFor(Int32.MaxValue);
                        var state = proxy.GetProtectedState();
                        OverviewViewModel.OnProtectedStatusChange(state);
                        System.Threading.Thread.Sleep(15000);

                        if (RestoreViewModel != null && RestoreViewModel.RestoreInProgress)
                        {
                            while (RestoreViewModel.RestoreInProgress)
                                System.Threading.Thread.Sleep(2000);
                        }

                        // Upgrade runs on this background task while the service proxy is still
                        // open.
                        this.UpgradeViewModel.Upgrade();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one in Upgrade, is logged and reported to the host as
                    // an Error notification. Nothing here resumes sending after the pause set
                    // above.
                    Log.Error(ex, "OnStartUpgrade error:");
                    NotificationReceived(new Notification(NotificationType.Error, NotificationCategory.None, false));
                }
            });
        }

        private void ShowPolicyView()
        {
            // Same guard as ShowSettingsView: the switch happens only when the policy view model
            // exists and another view is shown.
            if (BackupPolicyViewModel != null && CurrentViewIndex != ViewType.BackupPolicyViewType)
            {
                CurrentViewIndex = ViewType.BackupPolicyViewType;
            }
        }
        #endregion Private methods

        #region Public properties

        /// <summary>
        /// Gets or sets the value of the BackupPolicy instance.
        /// </summary>
        public BackupPolicyViewModel BackupPolicyViewModel
        {
            get { return _backupPolicyViewModel; }
            set
            {
                _backupPolicyViewModel = value;
                // The names passed to RaisePropertyChanged must match the property names for
                // bindings to update.
                RaisePropertyChanged("BackupPolicyViewModel");
            }
        }


        /// <summary>
        /// Gets or sets the value of the CurrentViewIndex instance.
        /// </summary>
        public ViewType CurrentViewIndex
        {
            get { return _currentViewIndex; }
            set
            {
                // The field is set before LoadView, and LoadView runs before the change
                // notification, so the chosen child is initialized before bindings switch to it.
                _currentViewIndex = value;
                LoadView(_currentViewIndex);
                RaisePropertyChanged("CurrentViewIndex");
            }
        }

        /// <summary>
        /// Gets or sets the value of the Login instance.
        /// </summary>
        public string Login
        {
            get { return _login; }
            set
            {
                _login = value;
                RaisePropertyChanged("Login");
            }
        }

        public string LogoutText
        {
            // Read-only resource text; no change notification is raised for it.
            get { return Properties.Resources.Logout; }
        }

        /// <summary>
        /// Gets or sets the value of the OverviewViewModel instance.
        /// </summary>
        public OverviewViewModel OverviewViewModel
        {
            get { return _overviewViewModel; }
            set
            {
                _overviewViewModel = value;
                RaisePropertyChanged("OverviewViewModel");
            }
        }

        /// <summary>
        /// Gets or sets the value of the RestoreViewModel instance.
        /// </summary>
        public RestoreViewModel RestoreViewModel
        {
            get { return _restoreViewModel; }
            set
            {
                _restoreViewModel = value;
                RaisePropertyChanged("RestoreViewModel");
            }
        }

        /// <summary>
        /// Gets or sets the value of the SettingsViewModel instance.
        /// </summary>
        public SettingsViewModel SettingsViewModel
        {
            get { return _settingsViewModel; }
            set
            {
                _settingsViewModel = value;
                RaisePropertyChanged("SettingsViewModel");
            }
        }

        public UpgradeViewModel UpgradeViewModel
        {
            get
            {
                return _upgradeViewModel;
            }
            set
            {
                _upgradeViewModel = value;
                RaisePropertyChanged("UpgradeViewModel");
            }
        }

        /// <summary>
        /// Gets or sets the value of the UserName instance.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                RaisePropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Gets or sets the value of the UserPhoto instance.
        /// </summary>
        public byte[] UserPhoto
        {
            get { return _userPhoto; }
            set
            {
                _userPhoto = value;
                RaisePropertyChanged("UserPhoto");
            }
        }

        /// <summary>
        /// Gets or sets the value of the UserProfileViewModel instance.
        /// </summary>
        public UserProfileViewModel UserProfileViewModel
        {
            get { return _userProfileViewModel; }
            set
            {
                _userProfileViewModel = value;
                RaisePropertyChanged("UserProfileViewModel");
            }
        }

        public string YourProfileText
        {
            get { return Properties.Resources.YourProfile; }
        }
        #endregion Public properties

        #region Public commands

        /// <summary>
        /// Set in the constructor to raise the SendLogout notification.
        /// </summary>
        public ICommand Logout { get; set; }

        /// <summary>
        /// Gets or sets the value of the UserProfileClicked instance.
        /// </summary>
        public ICommand UserProfileClicked { get; set; }

        #endregion Public commands
    }
}
