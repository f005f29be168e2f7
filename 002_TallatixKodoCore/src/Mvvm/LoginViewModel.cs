/*
 * Drives the sign-in form. Each sign-in path opens its own ApiProxyService connection, and every
 * path that succeeds goes through OnLoginSucceeded, which sets _isLoggedIn and raises
 * LoginSucceeded on the UI dispatcher. OnInitView loads the stored server, user and remember flag,
 * and may sign in at once. UseKerberosLogin and the Login command run on worker threads and share
 * state with it through the private fields. The stored server and user decide whether a typed
 * sign-in counts as a first login, and they are updated after each typed success.
 */
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Kerberos;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Configuration.Attributes;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Mvvm
{
    /// <summary>
    /// Sign-in screen: logs in with the stored credentials when the password is remembered, with
    /// Kerberos on request, or with the server, user and password typed in.
    /// </summary>
    public class LoginViewModel : ViewModel
    {
        private string _errorText = "";
        /// <summary>
        /// Set only by OnLoginSucceeded. Once it is true, UseKerberosLogin returns early, so a
        /// Kerberos attempt after an automatic or typed sign-in does nothing.
        /// </summary>
        private bool _isLoggedIn;
        private SecureString _password;
        private bool _rememberPassword;
        private string _serverAddress;
        /// <summary>
        /// Stays collapsed until ShowError makes the error line visible; OnLogin collapses it again
        /// before each attempt.
        /// </summary>
        private Visibility _showErrorText = Visibility.Collapsed;
        /// <summary>
        /// _storedServer and _storedUserName hold the values loaded from configuration or last
        /// signed in with. OnLogin compares the form against them to decide isFirstLogin.
        /// </summary>
        private string _storedServer;
        private string _storedUserName;
        private string _userName;

        /// <summary>
        /// Raised on the UI dispatcher by OnLoginSucceeded, whichever path signed in.
        /// </summary>
        public event Action LoginSucceeded;

        /// <summary>
        /// Raised on the UI dispatcher, with the user name first and the server second, when the
        /// server answers YourPasswordHasBeenReset.
        /// </summary>
        public event Action<string, string> PasswordHasBeenReseted;

        public LoginViewModel()
        {
            // The command takes no parameter, because OnLogin reads the bound properties itself.
            LoginCommand = new RelayCommand(OnLogin);
        }

        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                RaisePropertyChanged("ErrorText");
            }
        }

        public ICommand LoginCommand { get; set; }

        [PasswordRequired(ErrorMessageResourceName = "PasswordRequired", ErrorMessageResourceType = typeof(Resources))]
        public SecureString Password
        {
            get { return _password; }
            set
            {
                _password = value;
                RaisePropertyChanged("Password");
            }
        }

        public bool RememberPassword
        {
            get { return _rememberPassword; }
            set
            {
                _rememberPassword = value;
                RaisePropertyChanged("RememberPassword");
            }
        }

        [Required(ErrorMessageResourceName = "CannotBeEmpty", ErrorMessageResourceType = typeof(Resources))]
        public string ServerAddress
        {
            get { return _serverAddress; }
            set
            {
                _serverAddress = value;
                RaisePropertyChanged("ServerAddress");
            }
        }

        public Visibility ShowErrorText
        {
            get { return _showErrorText; }
            set
            {
                _showErrorText = value;
                RaisePropertyChanged("ShowErrorText");
            }
        }

        [Required(ErrorMessageResourceName = "CannotBeEmpty", ErrorMessageResourceType = typeof(Resources))]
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
        /// Signs in with a Kerberos ticket for the server's service principal, unless already signed
        /// in; without a domain or a ticket the screen stays as it is.
        /// </summary>
        public void UseKerberosLogin()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Read once, so the checks and the calls below all use the same server value.
                    var server = ServerAddress;
                    if (_isLoggedIn || string.IsNullOrEmpty(server))
                    {
                        return;
                    }
                    // An empty SPN or token ends the attempt before the loading indicator is
                    // shown.
                    var spn = KerberosProvider.GetKodoSPN(server);
                    if (string.IsNullOrEmpty(spn))
                    {
                        return;
                    }
                    var token = KerberosProvider.GetKerberosToken(spn);
                    if (string.IsNullOrEmpty(token))
                    {
                        return;
                    }

                    SetLoading(true);
                    using (var api = new ApiProxyService())
                    {
                        api.Connect();
                        // The server is given the token together with the current Windows account
                        // name. A false result leaves the form as it is and shows no error text.
                        if (api.KerberosLogin(server, WindowsIdentity.GetCurrent().Name, token))
                        {
                            OnLoginSucceeded();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "LoginViewModel UseKerberosLogin error:");
                }
                finally
                {
                    // Also runs after the early returns, so IsLoading is set to false even when it
                    // was never set to true.
                    SetLoading(false);
                }
            });
        }

        /// <summary>
        /// Fills the form from the stored configuration and, when the password is remembered,
        /// signs in with the device's stored credentials.
        /// </summary>
        protected override void OnInitView()
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    var settings = api.GetConfiguration();
                    if (settings == null)
                    {
                        return;
                    }

                    // Kept apart from the bound properties so that OnLogin can tell whether the
                    // user changed the server or the account.
                    _storedServer = settings.KodoServer;
                    _storedUserName = settings.UserName;
                    ServerAddress = settings.KodoServer;
                    UserName = settings.UserName;
                    RememberPassword = settings.RememberPassword;

                    // Automatic sign-in needs the remember flag and a non-empty stored server. If
                    // it fails, the form simply stays filled in.
                    if (settings.RememberPassword && !string.IsNullOrEmpty(settings.KodoServer) && api.TryAutoLogin(settings.KodoServer))
                    {
                        OnLoginSucceeded();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LoginViewModel OnInitView error:");
                // Any failure here, including failing to connect, shows the connection error
                // message.
                ShowError(Resources.CantConnectToKodoServer);
            }
        }

        private void OnLogin()
        {
            // The form values are read on the calling thread before the task starts, so the
            // background work uses this snapshot. A null Password counts as empty.
            var server = ServerAddress;
            var userName = UserName;
            var password = Password == null ? "" : Password.ToInsecureString();
            var rememberPassword = RememberPassword;

            // Server and user must contain non-whitespace text, but the password only has to be
            // non-empty, so a password of spaces passes this check.
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            {
                ShowError(Resources.CannotBeEmpty);
                return;
            }

            // Another server or user registers the device again.
            var isFirstLogin = !string.Equals(server, _storedServer, StringComparison.OrdinalIgnoreCase) ||
                               !string.Equals(userName, _storedUserName, StringComparison.OrdinalIgnoreCase);

            // Example: with stored user Admin and typed admin on the same server, the
            // case-insensitive comparison gives isFirstLogin false, so the device is not
            // registered again.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    SetLoading(true);
                    // Clears the previous error before the new attempt.
                    ShowErrorText = Visibility.Collapsed;
                    ErrorText = "";

                    using (var api = new ApiProxyService())
                    {
                        api.Connect();
                        var result = api.Login(server, userName, password, isFirstLogin, WindowsIdentity.GetCurrent().Name, rememberPassword);

                        if (result.IsLoginSucceeded)
                        {
                            // Updating the stored values means a repeated sign-in with the same
                            // server and user no longer counts as a first login.
                            _storedServer = server;
                            _storedUserName = userName;
                            OnLoginSucceeded();
                        }
                        else if (result.LoginErrorCodes == KodoErrorCodes.YourPasswordHasBeenReset)
                        {
                            Application.Current.Dispatcher.Invoke(() => PasswordHasBeenReseted?.Invoke(userName, server));
                        }
                        else
                        {
                            // Shows the server's description, else its details, else the name of
                            // the error code; for example, an empty description and empty details
                            // show the enum member name.
                            ShowError(!string.IsNullOrEmpty(result.Description) ? result.Description
                                : !string.IsNullOrEmpty(result.Details) ? result.Details
                                : result.LoginErrorCodes.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "LoginViewModel OnLogin error:");
                    // Connection and call failures show the generic connection message, unlike a
                    // refused login, which shows the server's own text.
                    ShowError(Resources.CantConnectToKodoServer);
                }
                finally
                {
                    SetLoading(false);
                }
            });
        }

        private void OnLoginSucceeded()
        {
            _isLoggedIn = true;
            // _isLoggedIn is set before the event is raised, so handlers and any later Kerberos
            // attempt see the signed-in state.
            Application.Current.Dispatcher.Invoke(() => LoginSucceeded?.Invoke());
        }

        private void SetLoading(bool isLoading)
        {
            // Invoke blocks the worker until the UI thread has set IsLoading, so the loading state
            // changes in order with the steps around it.
            Application.Current.Dispatcher.Invoke(() => IsLoading = isLoading);
        }

        private void ShowError(string message)
        {
            ErrorText = message;
            ShowErrorText = Visibility.Visible;
        }
    }
}
