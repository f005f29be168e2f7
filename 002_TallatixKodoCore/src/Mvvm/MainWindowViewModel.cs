/*
 * Top-level view model for the main window, choosing which child view model is shown through
 * CurrentView and resizing the window whenever that changes. At start-up, a non-empty token sends
 * the user through deployment confirmation, and an empty one opens the login view with a Kerberos
 * attempt. Child view models raise events (login succeeded, password reset, deployment finished,
 * return to login), and this class answers by building the next child view model and swapping
 * CurrentView. Logout and the resize step run on background tasks and marshal UI updates through
 * the application dispatcher. Tray events and notification or show-window subscriptions are
 * forwarded to the application and task-bar popup view models created in the constructor.
 */
using Serilog;
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Configuration;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Mvvm
{
    public class MainWindowViewModel : ViewModel
    {
        private ApplicationViewModel _applicationViewModel;

        private ViewModel _currentView;

        private DeploymentConfirmationViewModel _deploymentConfirmationViewModel;

        private InstallationCompletViewModel _installationCompletViewModel;

        private LoginConfirmedViewModel _loginConfirmedViewModel;

        private LoginViewModel _loginViewModel;

        private SetPasswordViewModel _setPasswordViewModel;

        private TaskBarPopupViewModel _taskBarPopupViewModel;

        private string _title;

        /// <summary>
        /// Subscriptions go straight to the ApplicationViewModel instance current at the time of
        /// subscribing, so replacing ApplicationViewModel later leaves existing handlers on the old
        /// instance.
        /// </summary>
        public event Action<Notification> NotificationReceived
        {
            add { this.ApplicationViewModel.NotificationReceived += value; }
            remove { this.ApplicationViewModel.NotificationReceived -= value; }
        }

        public event Action ShowWindow
        {
            add { this.ApplicationViewModel.ShowWindow += value; }
            remove { this.ApplicationViewModel.ShowWindow -= value; }
        }


        /// <summary>
        /// Token given at construction; OnInitView treats a null or empty value as "go to login"
        /// and any other value as "confirm deployment first".
        /// </summary>
        private string _token;
        /// <summary>
        /// Host callback that applies the size ResizeWindow picks for the current view; when it is
        /// null, resizing is skipped.
        /// </summary>
        public Action<Size> ChangeWindowsSize;
        public Action CloseApplication;
        private string _waitingMessage = Resources.WaitingMessage;
        private Visibility _waitingVisibility = Visibility.Collapsed;
        public event Action CloseWindow;
        /// <summary>
        /// Invoked by LoginSucceeded after the application view is shown; null is allowed.
        /// </summary>
        public Action OnSuccessLogin;

        /// <summary>
        /// Both ApplicationViewModel and TaskBarPopupViewModel exist from construction on, so the
        /// event forwarders and tray handlers can be attached before OnInitView runs.
        /// </summary>
        public MainWindowViewModel(string token)
        {
            _token = token;

            ApplicationViewModel = new ApplicationViewModel();
            ApplicationViewModel.CloseWindow += () => { CloseWindow(); };

            TaskBarPopupViewModel = new TaskBarPopupViewModel();
            TaskBarPopupViewModel.StatusChange += (status) => { ChangeStatusByTray(status); };
            TaskBarPopupViewModel.ShowKodoWindows += () => { ShowKodoWindow(); };
        }

        public ApplicationViewModel ApplicationViewModel
        {
            get { return _applicationViewModel; }
            set
            {
                _applicationViewModel = value;
                RaisePropertyChanged("ApplicationViewModel");
            }
        }

        /// <summary>
        /// Every assignment, including assigning the same view again, raises the change and
        /// schedules a window resize.
        /// </summary>
        public ViewModel CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                RaisePropertyChanged("CurrentView");

                ResizeWindow();
            }
        }

        public DeploymentConfirmationViewModel DeploymentConfirmationViewModel
        {
            get { return _deploymentConfirmationViewModel; }
            set
            {
                _deploymentConfirmationViewModel = value;
                RaisePropertyChanged("DeploymentConfirmationViewModel");
            }
        }

        public InstallationCompletViewModel InstallationCompletViewModel
        {
            get { return _installationCompletViewModel; }
            set
            {
                _installationCompletViewModel = value;
                RaisePropertyChanged("InstallationCompletViewModel");
            }
        }

        public LoginConfirmedViewModel LoginConfirmedViewModel
        {
            get { return _loginConfirmedViewModel; }
            set
            {
                _loginConfirmedViewModel = value;
                RaisePropertyChanged("LoginConfirmedViewModel");
            }
        }

        public LoginViewModel LoginViewModel
        {
            get { return _loginViewModel; }
            set
            {
                _loginViewModel = value;
                RaisePropertyChanged("LoginViewModel");
            }
        }

        public SetPasswordViewModel SetPasswordViewModel
        {
            get { return _setPasswordViewModel; }
            set
            {
                _setPasswordViewModel = value;
                RaisePropertyChanged("SetPasswordViewModel");
            }
        }

        public TaskBarPopupViewModel TaskBarPopupViewModel
        {
            get { return _taskBarPopupViewModel; }
            set
            {
                _taskBarPopupViewModel = value;
                RaisePropertyChanged("TaskBarPopupViewModel");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string WaitingMessage
        {
            get { return _waitingMessage; }
            set
            {
                _waitingMessage = value;
                RaisePropertyChanged("WaitingMessage");
            }
        }

        public Visibility WaitingVisibility
        {
            get { return _waitingVisibility; }
            set
            {
                _waitingVisibility = value;
                RaisePropertyChanged("WaitingVisibility");
            }
        }

        public Action ShowKodoWindowsFromTray;

        /// <summary>
        /// Tray status changes are passed on only when an application view model exists.
        /// </summary>
        public void ChangeStatusByTray(ProtectionState status)
        {
            if (this.ApplicationViewModel != null)
            {
                this.ApplicationViewModel.ChangeStatusByTray(status);
            }
        }

        /// <summary>
        /// The work runs on a background task, so Logout returns at once; IsLoading is switched on
        /// and off through the dispatcher so the loading flag changes on the UI thread.
        /// </summary>
        public void Logout()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (this.ApplicationViewModel != null)
                    {
                        Application.Current.Dispatcher.Invoke(() => { this.ApplicationViewModel.IsLoading = true; });
                    }

                    using (var api = new ApiProxyService())
                    {
                        api.Connect();
                        api.Logout();

                        // A successful logout returns to the login view with an empty message.
                        ReturnToLoginView(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during connect or logout is logged and the login view is shown
                    // with the generic error text; the finally block still clears IsLoading.
                    Log.Error(ex, "Logout error:");
                    ReturnToLoginView(Resources.UnexpectedErrorHasOccurred);
                }
                finally
                {
                    if (this.ApplicationViewModel != null)
                    {
                        Application.Current.Dispatcher.Invoke(() => { this.ApplicationViewModel.IsLoading = false; });
                    }
                }
            });
        }

        public void RefreshKodoPopup()
        {
            TaskBarPopupViewModel.InitView(true);
        }

        /// <summary>
        /// Turns off remembered-password storage in the service and then shows the login view with
        /// the given message. Only a CommunicationException from the service call is swallowed
        /// here; any other exception propagates to the caller.
        /// </summary>
        public void ReturnToLoginView(string message)
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    api.SetPasswordRemember(false);
                }
            }
            catch (CommunicationException)
            {
            }

            // An already shown login view is reused; otherwise a new one is built with a Kerberos
            // attempt.
            if (!(CurrentView is LoginViewModel))
            {
                InitLoginView(true);
            }        
            // Even an empty message makes the error area visible, with no text in it.
            LoginViewModel.RememberPassword = false;
            LoginViewModel.ShowErrorText = Visibility.Visible;
            LoginViewModel.ErrorText = message;
        }

        /// <summary>
        /// Being async void, it returns to the caller at the first await, but LoginViewModel and
        /// CurrentView are already assigned by then, so ReturnToLoginView and OnApplicationDeployed
        /// can set properties on the new instance straight after the call.
        /// </summary>
        protected async void InitLoginView(bool useKerberosLogin = true)
        {
            LoginViewModel = new LoginViewModel();
            LoginViewModel.LoginSucceeded += LoginSucceeded;
            LoginViewModel.PasswordHasBeenReseted += InitSetPasswordView;

            // CurrentView is set before InitView so the window switches to the login layout while
            // the login view is still loading.
            CurrentView = LoginViewModel;
            await LoginViewModel.InitView(false);

            // The Kerberos attempt runs only after InitView has completed.
            if (useKerberosLogin)
            {
                LoginViewModel.UseKerberosLogin();
            }
        }

        /// <summary>
        /// Raised by the login view when a password has been reset; the set-password view is given
        /// the same user name and server address and returns here through ReturnToLoginView.
        /// </summary>
        protected void InitSetPasswordView(string userName, string serverAddress)
        {        
            IsLoading = true;

            SetPasswordViewModel = new SetPasswordViewModel(userName, serverAddress);
            SetPasswordViewModel.ReturnToLoginViev += ReturnToLoginView;
            // InitView runs before CurrentView is switched, so the password policy is loaded
            // before the view appears.
            SetPasswordViewModel.InitView(true);

            CurrentView = SetPasswordViewModel;

            IsLoading = false;
        }

        /// <summary>
        /// Shared by a normal login and a successful deployment: it shows the application view and
        /// then notifies the host through OnSuccessLogin.
        /// </summary>
        protected void LoginSucceeded()
        {
            IsLoading = true;

            ApplicationViewModel.InitView(true);
            CurrentView = ApplicationViewModel;

            IsLoading = false;
            OnSuccessLogin?.Invoke();

            // A service connection is opened and disposed at once, with no call made on it.
            using (var api = new ApiProxyService())
            {
                api.Connect();
            }
        }

        /// <summary>
        /// On failure the login view is opened without the Kerberos attempt and shows the
        /// deployment's result message; on success the flow is the same as a normal login.
        /// </summary>
        protected void OnApplicationDeployed(bool success)
        {
            if (!success)
            {
                InitLoginView(false);
                LoginViewModel.ShowErrorText = Visibility.Visible;
                LoginViewModel.ErrorText = DeploymentConfirmationViewModel.DeploymentResultMessage;
            }
            else
            {
                LoginSucceeded();
            }
        }


        protected override void OnDispose()
        {
            base.OnDispose();
        }

        /// <summary>
        /// Brings up the background service first, then picks the start path from the token; the
        /// two token checks are exclusive, so exactly one of deployment confirmation or login is
        /// started.
        /// </summary>
        protected override void OnInitView()
        {
            WaitingVisibility = Visibility.Visible;
            WindowsServiceManager.StartServiceIfNeeded();
            WaitingVisibility = Visibility.Collapsed;

            if (!string.IsNullOrEmpty(_token))
            {
                DeploymentConfirmationViewModel = new DeploymentConfirmationViewModel(_token);
                CurrentView = DeploymentConfirmationViewModel;

                // ApplicationDeployed is subscribed before InitView so a result raised during
                // initialisation still reaches OnApplicationDeployed.
                DeploymentConfirmationViewModel.ApplicationDeployed += OnApplicationDeployed;
                DeploymentConfirmationViewModel.InitView(false);
            }

            // The title is the application name, a space, the short product version and a trailing
            // space.
            Title = Resources.AppName + " " + ApplicationConfigurationManager.ProductShortVersion + " ";

            if (string.IsNullOrEmpty(_token))
            {
                InitLoginView(true);
            }
        }

        /// <summary>
        /// Runs the size choice on a background task that hands it to the UI thread; any exception
        /// there is swallowed, so a failed resize leaves the window as it was.
        /// </summary>
        protected void ResizeWindow()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The login and set-password views both get the compact 380 by 560 size.
                        if (_currentView is LoginViewModel)
                        {
                            if (ChangeWindowsSize != null)
                            {
                                ChangeWindowsSize(new Size(380, 560));
                            }
                        }
                        else if(_currentView is SetPasswordViewModel)
                        {
                            if (ChangeWindowsSize != null)
                            {
                                ChangeWindowsSize(new Size(380, 560));
                            }
                        }
                        else if (ChangeWindowsSize != null)
                        {
                            ChangeWindowsSize(new Size(1020, 600));
                        }
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Relays the tray's request to show the window to the host callback, if one is set.
        /// </summary>
        private void ShowKodoWindow()
        {
            if (ShowKodoWindowsFromTray != null)
            {
                ShowKodoWindowsFromTray();
            }
        }
    }
}
