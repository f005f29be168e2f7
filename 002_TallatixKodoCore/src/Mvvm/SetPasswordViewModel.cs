/*
 * Lets the user choose a new password for a given user and server, checking it live against a
 * policy fetched from the service, and submits it. OnInitView loads the policy and copies its
 * rules into bound flags; until a policy loads, validation only checks that the two entries match.
 * Each change to either password box reruns ValidatePassword, which sets the error text, its
 * visibility and IsPasswordValid. OnConfirm sends the password on a background task and, when the
 * service answers OK, raises ReturnToLoginViev with an empty message, which MainWindowViewModel
 * wires to ReturnToLoginView.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Configuration.Attributes;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Mvvm
{
    public class SetPasswordViewModel : ViewModel
    {
        /// <summary>
        /// Callback taking the message to show on the login view; it is invoked with an empty
        /// string after a successful change.
        /// </summary>
        public Action<string> ReturnToLoginViev;

        private string _errorPasswordText = "";

        private bool _errorPasswordTextVisible;

        private bool _isPasswordValid;

        private bool _isUseAtLeastNCharactersVisible;

        /// <summary>
        /// Shown before a policy is loaded; replaced by the policy's minimum length when one
        /// arrives.
        /// </summary>
        private int _minimumCharacters = 1;

        private SecureString _newPassword;

        private SecureString _newPasswordConfirm;

        private bool _useLowercaseLetters;

        private bool _useNumbers;

        private bool _useSpecialCharacters;

        private bool _useUppercaseLetters;

        /// <summary>
        /// Stays null when either identifier is empty or the policy request fails, and then
        /// ValidatePassword skips the policy check.
        /// </summary>
        private PasswordPolicyResult _passwordPolicy;

        private string _serverAddress;

        private string _userName;

        /// <summary>
        /// User name and server address identify the account both for the policy request and for
        /// the set-password call.
        /// </summary>
        public SetPasswordViewModel(string userName, string serverAddress)
        {
            _userName = userName;
            _serverAddress = serverAddress;
            ConfirmCommand = new RelayCommand(OnConfirm);
        }

        /// <summary>
        /// The policy is requested only when both the user name and the server address are
        /// non-empty. Any failure is logged and leaves the defaults in place (a minimum of 1, all
        /// rule flags false, no policy).
        /// </summary>
        protected override void OnInitView()
        {
            try
            {
                if (!string.IsNullOrEmpty(_userName) && !string.IsNullOrEmpty(_serverAddress))
                {
                    using (var api = new ApiProxyService())
                    {
                        api.Connect();

                        _passwordPolicy = api.GetPasswordPolicy(_serverAddress, _userName);

                        // A null policy leaves every rule flag as it was and keeps the
                        // minimum-length line hidden.
                        if (_passwordPolicy != null)
                        {
                            MinimumCharacters = _passwordPolicy.MinPasswordLength;
                       
                            IsUseAtLeastNCharactersVisible = true;
                            UseLowercaseLetters = _passwordPolicy.UseLowerCaseLetters;
                            UseNumbers = _passwordPolicy.UseNumbers;
                            UseSpecialCharacters = _passwordPolicy.UseSpecialCharacters;
                            UseUppercaseLetters = _passwordPolicy.UseUpperCaseLetters;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SetPasswordViewModel OnInitView exception:");
            }
        }

        public bool IsUseAtLeastNCharactersVisible
        {
            get { return _isUseAtLeastNCharactersVisible; }
            set
            {
                _isUseAtLeastNCharactersVisible = value;
                RaisePropertyChanged("IsUseAtLeastNCharactersVisible");
            }
        }

        /// <summary>
        /// The setter also raises UseAtLeastNCharactersText, because that text is built from this
        /// value and would otherwise stay stale in the view.
        /// </summary>
        public int MinimumCharacters
        {
            get { return _minimumCharacters; }
            set
            {
                _minimumCharacters = value;
                RaisePropertyChanged("MinimumCharacters");
                RaisePropertyChanged("UseAtLeastNCharactersText");
            }
        }

        /// <summary>
        /// Built on every read from the current minimum: the culture helper picks one of three
        /// resource word forms for the count, and the format resource receives the count and that
        /// form, so a minimum of 8 yields the formatted text with 8 and the form chosen for 8.
        /// </summary>
        public string UseAtLeastNCharactersText
        {
            get
            {
                string wordForm = MessageFormatingHealper.GetWordFormByCurrentCulture(MinimumCharacters,
                                                                            Resources.characterSingular,
                                                                            Resources.charactersPlural1,
                                                                            Resources.charactersPlural2);

                return String.Format(Resources.PasswordPolicy_UseAtLeastNCharacters, _minimumCharacters, wordForm);
            }
        }

        public bool UseLowercaseLetters
        {
            get { return _useLowercaseLetters; }
            set
            {
                _useLowercaseLetters = value;
                RaisePropertyChanged("UseLowercaseLetters");
            }
        }

        public string UseLowercaseLettersText
        {
            get { return Resources.PasswordPolicy_UseLowercaseLetters; }
        }

        public bool UseNumbers
        {
            get { return _useNumbers; }
            set
            {
                _useNumbers = value;
                RaisePropertyChanged("UseNumbers");
            }
        }

        public string UseNumbersText
        {
            get
            {
                return Resources.PasswordPolicy_UseNumbers;
            }
        }


        public bool UseSpecialCharacters
        {
            get { return _useSpecialCharacters; }
            set
            {
                _useSpecialCharacters = value;
                RaisePropertyChanged("UseSpecialCharacters");
            }
        }

        public string UseSpecialCharactersText
        {
            get { return Resources.PasswordPolicy_UseSpecialCharacters; }
        }

        public bool UseUppercaseLetters
        {
            get { return _useUppercaseLetters; }
            set
            {
                _useUppercaseLetters = value;
                RaisePropertyChanged("UseUppercaseLetters");
            }
        }

        public string UseUppercaseLettersText
        {
            get { return Resources.PasswordPolicy_UseUppercaseLetters; }
        }

        /// <summary>
        /// Only this class sets the text; the view reads it together with ErrorPassowrdTextVisible.
        /// </summary>
        public string ErrorPassowrdText
        {
            get { return _errorPasswordText; }
            private set
            {
                _errorPasswordText = value;
                RaisePropertyChanged("ErrorPassowrdText");
            }
        }

        public bool ErrorPassowrdTextVisible
        {
            get { return _errorPasswordTextVisible; }
            set
            {
                _errorPasswordTextVisible = value;
                RaisePropertyChanged("ErrorPassowrdTextVisible");
            }
        }

        /// <summary>
        /// Set by ValidatePassword; false after a mismatch or a policy failure.
        /// </summary>
        public bool IsPasswordValid
        {
            get { return _isPasswordValid; }
            set
            {
                _isPasswordValid = value;
                RaisePropertyChanged("IsPasswordValid");
            }
        }

        /// <summary>
        /// Each setter stores the value and runs ValidatePassword before raising its change, so the
        /// error state always reflects both boxes as they now stand.
        /// </summary>
        [PasswordRequired(ErrorMessageResourceName = "PasswordRequired",
            ErrorMessageResourceType = typeof (Resources))]
        public SecureString NewPassword
        {
            get { return _newPassword; }
            set
            {
                _newPassword = value;
                ValidatePassword();
                RaisePropertyChanged("NewPassword");
            }
        }

        [
            PasswordRequired(ErrorMessageResourceName = "PasswordRequired",
                ErrorMessageResourceType = typeof (Resources))]
        public SecureString NewPasswordConfirm
        {
            get { return _newPasswordConfirm; }
            set
            {
                _newPasswordConfirm = value;
                ValidatePassword();
                RaisePropertyChanged("NewPasswordConfirm");
            }
        }

        public ICommand ConfirmCommand { set; get; }

        /// <summary>
        /// Turns the secure value into an ordinary string through the Encryption helper, for
        /// comparison and for sending to the service.
        /// </summary>
        private string GetPassword(SecureString password)
        {
            return Encryption.ToInsecureString(password);
        }

        /// <summary>
        /// The request runs on a background task so the UI stays responsive; IsLoading is set
        /// through the dispatcher on the UI thread, and the finally block clears it whatever the
        /// outcome.
        /// </summary>
        private void OnConfirm()
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() => IsLoading = true);

                        var newPasswordString = GetPassword(NewPassword);


                        using (var api = new ApiProxyService())
                        {
                            api.Connect();

                            // The password goes to the service with the stored server address and
                            // user name, and the last argument false.
                            var response = api.SetPassword(_serverAddress, _userName, newPasswordString, false);
                            if (response != null)
                            {
                                // Only KodoErrorCodes.OK counts as success and returns to the
                                // login view with an empty message.
                                if (response.ErrorCode == Services.Enums.KodoErrorCodes.OK)
                                {

                                    ReturnToLoginViev?.Invoke("");
                                }
                                else
                                {
                                    // Other codes are shown by their enum name, as produced by
                                    // ToString.
                                    ErrorPassowrdTextVisible = true;
                                    ErrorPassowrdText = response.ErrorCode.ToString();
                                }
                            }
                            else
                            {
                                // A null response is treated as an unexpected error.
                                ErrorPassowrdTextVisible = true;
                                ErrorPassowrdText = Resources.UnexpectedErrorHasOccurred;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures inside the task are logged and shown as the generic error text.
                        Log.Error(ex, "SetPasswordViewModel OnConfirm exception:");

                        ErrorPassowrdText = Resources.UnexpectedErrorHasOccurred;
                        ErrorPassowrdTextVisible = true;
                    }
                    finally
                    {
                        Application.Current.Dispatcher.Invoke(() => IsLoading = false);
                    }
                });
            }
            catch (Exception ex)
            {
                // This outer handler only sees failures in starting the task, not those raised
                // inside it.
                Log.Error(ex, "SetPasswordViewModel OnConfirm exception:");

                ErrorPassowrdText = Resources.UnexpectedErrorHasOccurred;
                ErrorPassowrdTextVisible = true;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: first the two entries must match,
        /// then, if a policy is loaded, the password must meet it. With no policy, matching entries
        /// are enough to mark the password valid.
        /// </summary>
        private void ValidatePassword()
        {
            try
            {
                // Clearing the error first means a fixed mistake no longer shows its old message.
                ErrorPassowrdText = "";
                ErrorPassowrdTextVisible = false;

                string passwordString = GetPassword(NewPassword);
                string passwordConfirmString = GetPassword(NewPasswordConfirm);

                // Equals on the converted strings is an exact, case-sensitive match.
                if (!passwordString.Equals(passwordConfirmString))
                {
                    ErrorPassowrdText = Resources.PasswordDoesNotMatch;
                    ErrorPassowrdTextVisible = true;
                    IsPasswordValid = false;
                    return;
                }

                // Both policy failures make the error visible and the password invalid; they
                // differ only in the message chosen below.
                if (_passwordPolicy != null && !PasswordValidatorHelper.IsPasswordValid(passwordString, _passwordPolicy))
                {
                    ErrorPassowrdTextVisible = true;
                    IsPasswordValid = false;

                    // A password containing characters the helper disallows gets the
                    // invalid-characters message; any other policy failure gets the general
                    // complexity message.
                    if (!PasswordValidatorHelper.IsNotContainSpecialUnAllowedCharacters(passwordString))
                    {
                        ErrorPassowrdText = Resources.PasswordContainsInvalidCharacters;
                    }
                    else
                    {
                        ErrorPassowrdText = Resources.PasswordComplexity;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
               Log.Error(ex, "ValidatePassword error:");
            }

            IsPasswordValid = true;
        }
    }
}
