/*
 * Backs a WPF settings view for the server address, bandwidth limits, display language and
 * client-side encryption, reading and writing each through short-lived ApiProxyService
 * connections. OnInitView loads the values; CurrentEncryptionState holds what the service reports
 * and UseEncryption what the user asks for, and these two plus IsOldPasswordEmpty select one of
 * four private states that drive hint text, required fields and the service call
 * SaveEncryptionSettings makes. Encryption changes pass through a chain of dialog flags: warning,
 * password dialog, then confirmation. Long calls run on background tasks and toggle the loading
 * indicator and ViewEnable through the application dispatcher.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class SettingsViewModel : ViewModel
    {
        /// <summary>
        /// Language shortcut last read from the service; Save compares the selected language
        /// against it, and cancelling the language dialog restores the selection from it.
        /// </summary>
        private string _initialLanguage = "";
            
        /// <summary>
        /// Each Is...DialogBoxOpen field is bound to one dialog; the encryption commands close one
        /// and open the next to move the user through a flow.
        /// </summary>
        private bool _isChangeEncryptionPasswordDialogBoxOpen;
        
        private bool _isDencryptionDialogBoxOpen;

        private bool _isDisableEncryptionWarningDialogBoxOpen;

        private bool _isEnableEncryptionWarningDialogBoxOpen;

        /// <summary>
        /// Set from the service's encryption info; false when that info is invalid or loading
        /// failed, which disables encryption editing through IsEncryptedEnable.
        /// </summary>
        private bool _isEncryptionInfoValid;
        
        private bool _isEncryptionAllowed;

        private bool _isLanguageChangeDialogBoxOpen;

        private bool _isEncryptionPasswordChangedConfirmationDialogBoxOpen;

        private bool _isShowChangeEncryptionPasswordDialogBoxVisible;
        
        /// <summary>
        /// True when the service reports encryption on but no stored password; this splits the
        /// "encryption on and kept on" case into password change versus first password entry.
        /// </summary>
        private bool _isOldPasswordEmpty;

        private bool _isPolisyConflictDialogBoxOpen;

        private bool _isSetEncryptionPasswordDialogBoxOpen;

        private bool _isSetPasswordConfirmationDialogBoxOpen;

        private string _kodoServer;

        /// <summary>
        /// Server address the service currently uses; Save calls ChangeServer only when KodoServer
        /// differs from it, and OnReset refreshes it.
        /// </summary>
        private string _initialServerAddress = "";

        private ObservableCollection<string> _languagetList;

        private Visibility _loadingIndicatorVisibility;

        public Action<string> OnSetLanguage;

        public Action SettingsSaved;

        private long _maximumDownloadBytesPerSecond;

        private long _maximumUploadBytesPerSecond;

        private SecureString _password;

        private SecureString _passwordConfirm;

        private SecureString _passwordOld;

        private string _saveEncryptionSettingsResultText = "";

        private bool _useEncryption;

        private bool _userAllowToChangeBandwidth;

        private bool _viewEnable = true;
        
        /// <summary>
        /// Encryption state confirmed by the service, kept apart from _useEncryption so the view
        /// can tell a requested change from the current setting.
        /// </summary>
        private bool _currentEncryptionState;

        private string _errorPasswordText;
        
        private bool _passwordValid;

        private bool _saveEncryptionSettingsResultVisibility;

        private int _selectedLanguageIndex;

        /// <summary>
        /// Stores the given address both as the edited value and as the baseline, so a Save with no
        /// edit skips ChangeServer. Assigning KodoServer here runs its validation at once.
        /// </summary>
        public SettingsViewModel(string kodoServer)
        {
            KodoServer = kodoServer;
            _initialServerAddress = kodoServer;
            LanguagetList = new ObservableCollection<string>();

            foreach(string languageName in LocalizationHelper.GetLanguageList())
            {
                LanguagetList.Add(languageName);
            }

            // Save is gated by CanSave; the other commands only open, close or advance dialogs or
            // start service calls.
            SaveSettingsClicked = new RelayCommand<object>(Save, CanSave);
            EnableEncryptionWarningCommand = new RelayCommand<bool>(OnEnableEncryptionWarning);
            PolicyConflictCancel = new RelayCommand(OnPolicyConflictCancel);
            ResolvEncryptionPoliceConflict = new RelayCommand(OnResolvEncryptionPoliceConflict);
            OpenLogFolder = new RelayCommand(OnOpenLogFolder);
            ResetSettings = new RelayCommand(OnReset);
            ChangeLanguageConfirm = new RelayCommand(OnChangeLanguageConfirm);
            ChangeLanguageCancel = new RelayCommand(OnChangeLanguageCancel);
            SetEncryptionPasswordSaveCommand = new RelayCommand(SaveEncryptionSettings);
            DisableEncryptionWarningCommand = new RelayCommand<bool>(OnDisableEncryptionWarning);
            DisableEncryptionCommand = new RelayCommand<bool>(OnDisableEncryption);
            // Closes the "password set" confirmation and reveals the change-password button, since
            // encryption is now on with a stored password.
            SetPasswordConfirmationOkCommand = new RelayCommand(() => { IsSetPasswordConfirmationDialogBoxOpen = false; IsShowChangeEncryptionPasswordDialogBoxVisible = true; });
            ChangeEncryptionPasswordCommand = new RelayCommand<bool>(OnChangeEncryptionPassword);
            ShowChangeEncryptionPasswordDialogBoxCommand = new RelayCommand(() => IsChangeEncryptionPasswordDialogBoxOpen = true);
            EncryptionPasswordChangedConfirmationCommand = new RelayCommand(() => IsEncryptionPasswordChangedConfirmationDialogBoxOpen = false);
        }

        /// <summary>
        /// Raises every computed property that reads this flag, because HintText and the
        /// required-field flags are derived from it and would go stale in the view otherwise.
        /// </summary>
        public bool CurrentEncryptionState
        {
            get => _currentEncryptionState;
            set
            {
                _currentEncryptionState = value;
                RaisePropertyChanged("CurrentEncryptionState");
                RaisePropertyChanged("OldPasswordRequired");
                RaisePropertyChanged("PasswordRequired");
                RaisePropertyChanged("HintText");
            }
        }
        
        public string ErrorPassowrdText
        {
            get => _errorPasswordText;
            set
            {
                _errorPasswordText = value;
                RaisePropertyChanged("ErrorPassowrdText");
            }
        }

        /// <summary>
        /// The four states are mutually exclusive, so at most one branch matches; with encryption
        /// off and kept off none does and the hint is empty.
        /// </summary>
        public string HintText
        {
            get
            {
                if(IsChangePasswordState)
                {
                    return Resources.ChangePasswordText;
                }
                if(IsChangeToEncryptionState)
                {
                    return Resources.ChangeToEmcryptionStateText;
                }
                if(IsChangeToDecryptionState)
                {
                    return Resources.ChangeToUnEmcryptionStateText;
                }
                if(IsEmptyPasswordState)
                {
                    return Resources.EmptyPasswordStateText;
                }
                return "";
            }
        }

        public bool IsChangeEncryptionPasswordDialogBoxOpen
        {
            get => _isChangeEncryptionPasswordDialogBoxOpen;
            set
            {
                _isChangeEncryptionPasswordDialogBoxOpen = value;
                RaisePropertyChanged("IsChangeEncryptionPasswordDialogBoxOpen");
            }
        }

        public bool IsDencryptionDialogBoxOpen
        {
            get => _isDencryptionDialogBoxOpen;
            set
            {
                _isDencryptionDialogBoxOpen = value;
                RaisePropertyChanged("IsDencryptionDialogBoxOpen");
            }
        }

        public bool IsDisableEncryptionWarningDialogBoxOpen
        {
            get => _isDisableEncryptionWarningDialogBoxOpen;
            set
            {
                _isDisableEncryptionWarningDialogBoxOpen = value;
                RaisePropertyChanged("IsDisableEncryptionWarningDialogBoxOpen");
            }
        }

        public bool IsEnableEncryptionWarningDialogBoxOpen
        {
            get => _isEnableEncryptionWarningDialogBoxOpen;
            set
            {
                _isEnableEncryptionWarningDialogBoxOpen = value;
                RaisePropertyChanged("IsEnableEncryptionWarningDialogBoxOpen");
            }
        }

        /// <summary>
        /// Encryption can be edited only when the service returned valid encryption info and its
        /// policy allows encryption; both private setters raise this property.
        /// </summary>
        public bool IsEncryptedEnable => IsEncryptionInfoValid && IsEncryptionAllowed;

        public bool IsEncryptionPasswordChangedConfirmationDialogBoxOpen
        {
            get => _isEncryptionPasswordChangedConfirmationDialogBoxOpen;
            set
            {
                _isEncryptionPasswordChangedConfirmationDialogBoxOpen = value;
                RaisePropertyChanged("IsEncryptionPasswordChangedConfirmationDialogBoxOpen");
            }
        }

        public bool IsLanguageChangeDialogBoxOpen
        {
            get => _isLanguageChangeDialogBoxOpen;
            set
            {
                _isLanguageChangeDialogBoxOpen = value;
                RaisePropertyChanged("IsLanguageChangeDialogBoxOpen");
            }
        }

        /// <summary>
        /// Raises the same derived properties as CurrentEncryptionState, since this flag decides
        /// between the change-password and empty-password states.
        /// </summary>
        public bool IsOldPasswordEmpty
        {
            get => _isOldPasswordEmpty;
            set 
            {
                _isOldPasswordEmpty = value;
                RaisePropertyChanged("IsOldPasswordEmpty");
                RaisePropertyChanged("OldPasswordRequired");
                RaisePropertyChanged("PasswordRequired");
                RaisePropertyChanged("HintText");
            }
        }

        public bool IsPolisyConflictDialogBoxOpen
        {
            get => _isPolisyConflictDialogBoxOpen;
            set 
            {
                _isPolisyConflictDialogBoxOpen = value;
                RaisePropertyChanged("IsPolisyConflictDialogBoxOpen");
            }
        }

        public bool IsSetEncryptionPasswordDialogBoxOpen
        {
            get => _isSetEncryptionPasswordDialogBoxOpen;
            set 
            {
                _isSetEncryptionPasswordDialogBoxOpen = value;
                RaisePropertyChanged("IsSetEncryptionPasswordDialogBoxOpen");
            }
        }

        public bool IsSetPasswordConfirmationDialogBoxOpen
        {
            get => _isSetPasswordConfirmationDialogBoxOpen;
            set
            {
                _isSetPasswordConfirmationDialogBoxOpen = value;
                RaisePropertyChanged("IsSetPasswordConfirmationDialogBoxOpen");
            }
        }
        
        public bool IsShowChangeEncryptionPasswordDialogBoxVisible
        {
            get => _isShowChangeEncryptionPasswordDialogBoxVisible;
            set
            {  
                _isShowChangeEncryptionPasswordDialogBoxVisible = value;
                RaisePropertyChanged("IsShowChangeEncryptionPasswordDialogBoxVisible");
            }
        }

        /// <summary>
        /// The Required attribute makes an empty address a validation error with the localized
        /// CannotBeEmpty message.
        /// </summary>
        [Required(ErrorMessageResourceName = "CannotBeEmpty", ErrorMessageResourceType = typeof(Resources))]
        public string KodoServer
        {
            get => _kodoServer;
            set
            {
                // Validate runs between the two IsLoading writes, and InvalidateRequerySuggested
                // makes WPF re-query CanSave so the Save button follows the new validation result.
                IsLoading = true;
                _kodoServer = value;
                Validate("KodoServer");
                IsLoading = false;
                RaisePropertyChanged("KodoServer");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string KodoVersion
        {
            // Built on every read from the product version and the current year.
            get => $"Tallatix Endpoints {ApplicationConfigurationManager.ProductVersion} \nCopyright © {DateTime.Now.Year} by Tallatix";
        }

        public ObservableCollection<string> LanguagetList
        {
            get => _languagetList;
            set 
            {
                _languagetList = value;
                RaisePropertyChanged("LanguagetList");
            }
        }

        public Visibility LoadingIndicatorVisibility 
        {
            get => _loadingIndicatorVisibility;
            set
            {
                _loadingIndicatorVisibility = value;
                RaisePropertyChanged("LoadingIndicatorVisibility");
            }
        }

        /// <summary>
        /// Held in the unit the view shows: the service's bytes per second times 8 divided by 1024,
        /// so 131072 bytes/s appears as 1024; Save applies the reverse.
        /// </summary>
        public long MaximumDownloadBytesPerSecond
        {
            get => _maximumDownloadBytesPerSecond;
            set
            {
                _maximumDownloadBytesPerSecond = value;
                RaisePropertyChanged("MaximumDownloadBytesPerSecond");
            }
        }

        public long MaximumUploadBytesPerSecond
        {
            get => _maximumUploadBytesPerSecond;
            set
            {
                _maximumUploadBytesPerSecond = value;
                RaisePropertyChanged("MaximumUploadBytesPerSecond");
            }
        }

        /// <summary>
        /// An old password is asked for when turning encryption off or changing an existing
        /// password, as both calls send PasswordOld.
        /// </summary>
        public bool OldPasswordRequired => IsChangeToDecryptionState || IsChangePasswordState;

        /// <summary>
        /// Each of the three password setters reruns ValidatePassword, so PasswordValid always
        /// reflects the latest Password and PasswordConfirm pair.
        /// </summary>
        public SecureString Password
        {
            get => _password;
            set
            {
                _password = value;
                ValidatePassword();
                RaisePropertyChanged("Password");
            }
        }

        public SecureString PasswordConfirm
        {
            get => _passwordConfirm;
            set
            {
                _passwordConfirm = value;
                ValidatePassword();
                RaisePropertyChanged("PasswordConfirm");
            }
        }
        
        public SecureString PasswordOld
        {
            get => _passwordOld;
            set
            {
                _passwordOld = value;
                ValidatePassword();
                RaisePropertyChanged("PasswordOld");
            }
        }

        /// <summary>
        /// A new password is asked for when turning encryption on, changing it, or supplying the
        /// first password for encryption that has none stored.
        /// </summary>
        public bool PasswordRequired => IsChangeToEncryptionState || IsChangePasswordState || IsEmptyPasswordState;

        /// <summary>
        /// Also raises ErrorPassowrdText and SaveEncryptionSettingsEnable, because ValidatePassword
        /// sets this after the error text and the save button depends on it.
        /// </summary>
        public bool PasswordValid
        {
            get => _passwordValid;
            set
            {
                _passwordValid = value;
                RaisePropertyChanged("PasswordValid");
                RaisePropertyChanged("ErrorPassowrdText");
                RaisePropertyChanged("SaveEncryptionSettingsEnable");

            }
        }

        public bool SaveEncryptionSettingsEnable => PasswordValid;

        public string SaveEncryptionSettingsResultText
        {
            get => _saveEncryptionSettingsResultText;
            set 
            {
                _saveEncryptionSettingsResultText = value;
                RaisePropertyChanged("SaveEncryptionSettingsResultText");
            }
        }

        public int SelectedLanguageIndex
        {
            get => _selectedLanguageIndex;
            set
            {
                _selectedLanguageIndex = value;
                RaisePropertyChanged("SelectedLanguageIndex");
            }
        }

        /// <summary>
        /// Flipping this away from CurrentEncryptionState opens the matching warning dialog;
        /// flipping it back to equal opens nothing, which lets the cancel handlers revert it
        /// without a loop. Turning it off also wipes all three password fields.
        /// </summary>
        public bool UseEncryption
        {
            get => _useEncryption;
            set
            {
                _useEncryption = value;

                // Off-to-on request: the enable warning is the first step of setting an encryption
                // password.
                if (_useEncryption && CurrentEncryptionState == false)
                {
                    IsEnableEncryptionWarningDialogBoxOpen = true;
                }

                // On-to-off request: the disable warning leads to the dialog that asks for the old
                // password.
                if (_useEncryption == false && CurrentEncryptionState == true)
                {
                    IsDisableEncryptionWarningDialogBoxOpen = true;
                }

                if (value == false)
                {
                    Password = Encryption.ToSecureString("");
                    PasswordConfirm = Encryption.ToSecureString("");
                    PasswordOld = Encryption.ToSecureString("");
                    ValidatePassword();
                }
                
                RaisePropertyChanged("UseEncryption");
                RaisePropertyChanged("SaveEncryptionSettingsEnable");
                RaisePropertyChanged("WarningText");
                RaisePropertyChanged("OldPasswordRequired");
                RaisePropertyChanged("PasswordRequired");
                RaisePropertyChanged("HintText");
            }
        }

        public bool UserAllowToChangeBandwidth
        {
            get => _userAllowToChangeBandwidth;
            set
            {
                _userAllowToChangeBandwidth = value;
                RaisePropertyChanged("UserAllowToChangeBandwidth");
            }
        }
        public bool ViewEnable
        {
            get => _viewEnable;
            set
            {
                _viewEnable = value;
                RaisePropertyChanged("ViewEnable");
            }
        }

        /// <summary>
        /// Shows a warning only while the requested state differs from the service's state, e.g.
        /// current true and requested false gives EncryptionOffWarnig.
        /// </summary>
        public string WarningText 
        {
            get 
            {
                if (CurrentEncryptionState == true && UseEncryption == false)
                {
                    return Resources.EncryptionOffWarnig;
                }
                if (CurrentEncryptionState == false && UseEncryption == true)
                {
                    return Resources.EncryptionOnWarnig;
                }
                return "";
            }
        }

        /// <summary>
        /// For example, encryption on, kept on and a stored password (IsOldPasswordEmpty false) is
        /// IsChangePasswordState; the same with no stored password is IsEmptyPasswordState.
        /// </summary>
        private bool IsChangePasswordState => CurrentEncryptionState && UseEncryption && IsOldPasswordEmpty == false;

        private bool IsChangeToDecryptionState => CurrentEncryptionState && !UseEncryption;

        private bool IsChangeToEncryptionState => !CurrentEncryptionState && UseEncryption;

        private bool IsEmptyPasswordState => CurrentEncryptionState && UseEncryption && IsOldPasswordEmpty == true;

        /// <summary>
        /// Private, so the view sees it only through IsEncryptedEnable, whose change it raises.
        /// </summary>
        private bool IsEncryptionInfoValid
        {
            get
            {
                return _isEncryptionInfoValid;
            }
            set
            {
                _isEncryptionInfoValid = value;
                RaisePropertyChanged("IsEncryptedEnable");
            }
        }

        private bool IsEncryptionAllowed
        {
            get
            {
                return _isEncryptionAllowed;
            }
            set
            {
                _isEncryptionAllowed = value;
                RaisePropertyChanged("IsEncryptedEnable");
            }
        }

        public static string ImageUrl
        {
            get
            {
                return "/Assets/Images/settings@32.png";
            }
        }

        private string GetPassword(SecureString password)
        {
            return Encryption.ToInsecureString(password);
        }

        /// <summary>
        /// True saves the new password through SaveEncryptionSettings, which closes the dialog only
        /// when the service accepts; false just closes it. The result text is cleared first so an
        /// older error does not linger.
        /// </summary>
        private void OnChangeEncryptionPassword(bool value)
        {
            SaveEncryptionSettingsResultText = "";

            if (value == true)
            {
                SaveEncryptionSettings();
                return;
            }

            IsChangeEncryptionPasswordDialogBoxOpen = false;
        }

        /// <summary>
        /// Restores the selection to the language loaded from the service, so a cancelled change
        /// leaves no pending difference for the next Save.
        /// </summary>
        private void OnChangeLanguageCancel()
        {
            IsLanguageChangeDialogBoxOpen = false;
            SelectedLanguageIndex = LocalizationHelper.ShortcutToIndex(_initialLanguage);
        }

        /// <summary>
        /// Runs on a background task; the loading indicator and ViewEnable are switched through the
        /// dispatcher, and the finally block restores them even when the service call throws.
        /// </summary>
        private void OnChangeLanguageConfirm()
        {
            Task.Factory.StartNew(() => 
            {
                try
                {
                    IsLanguageChangeDialogBoxOpen = false;
                    Application.Current.Dispatcher.Invoke(() => 
                    {
                        LoadingIndicatorVisibility = Visibility.Visible;
                        ViewEnable = false;
                    });
                    using (var api = new ApiProxyService())
                    {
                        api.Connect();

                        // The selected index is turned back into a shortcut, sent to the service,
                        // then passed to OnSetLanguage so the host can switch the UI language.
                        string language = LocalizationHelper.IndexToShortcut(SelectedLanguageIndex);

                        api.SetKodoLanguage(language);

                        if (OnSetLanguage != null)
                        {
                            OnSetLanguage(language);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "OnChangeLanguageConfirm error:");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LoadingIndicatorVisibility = Visibility.Collapsed;
                        ViewEnable = true;
                    });
                }
            });

        }

        private void OnChangePasswordOk()
        {
            SaveEncryptionSettings();
        }

        /// <summary>
        /// Answer from the decryption dialog: true sends the old password to turn encryption off;
        /// false closes the dialog and sets UseEncryption back to true, which matches
        /// CurrentEncryptionState and so opens no warning again.
        /// </summary>
        private void OnDisableEncryption(bool value)
        {
            if(value == true)
            {
                SaveEncryptionSettings();
            }
            else
            {
                IsDencryptionDialogBoxOpen = false;
                UseEncryption = true;
            }
        }

        /// <summary>
        /// The warning always closes; accepting moves on to the dialog that asks for the old
        /// password, declining reverts the request to encryption on.
        /// </summary>
        private void OnDisableEncryptionWarning(bool value)
        {
            IsDisableEncryptionWarningDialogBoxOpen = false;
            if(value == true)
            {
                IsDencryptionDialogBoxOpen = true;
            }
            else
            {
                UseEncryption = true;
            }
        }

        /// <summary>
        /// The warning always closes; accepting opens the password dialog, declining sets
        /// UseEncryption false, which also clears the password fields.
        /// </summary>
        private void OnEnableEncryptionWarning(bool value)
        {
            IsEnableEncryptionWarningDialogBoxOpen = false;
            if (value == true)
            {
                IsSetEncryptionPasswordDialogBoxOpen = true;
            }
            else
            {
                UseEncryption = false;
            }
        }

        /// <summary>
        /// Opens the application data folder with the shell; nothing happens when the configured
        /// path is null or empty.
        /// </summary>
        private void OnOpenLogFolder()
        {
            string logsPath = ApplicationConfigurationManager.AppData;
            
            if(!string.IsNullOrEmpty(logsPath))
            {
                Process.Start(logsPath);
            }
        }

        private void OnPolicyConflictCancel()
        {
            IsPolisyConflictDialogBoxOpen = false;
        }

        /// <summary>
        /// Reloads the server address, language and bandwidth from the service, runs synchronously,
        /// and logs rather than rethrows failures.
        /// </summary>
        private void OnReset()
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    var configuration = api.GetConfiguration();
                    KodoServer = configuration.KodoServer;
                    // Tries an automatic login on the reloaded address; failure shows
                    // HostUnavailable on KodoServer. The baseline is updated afterwards so a
                    // following Save does not call ChangeServer for this address.
                    LoginToKodoServer(KodoServer);
                    _initialServerAddress = KodoServer;
                    _initialLanguage = api.GetKodoLanguage();
                    SelectedLanguageIndex = LocalizationHelper.ShortcutToIndex(_initialLanguage);
                    var settings = api.GetClientSettings();
                    if (settings != null)
                    {
                        // Integer division truncates: 100 bytes/s gives 800/1024 = 0.
                        MaximumDownloadBytesPerSecond = (settings.MaximumDownloadBytesPerSecond * 8) / 1024;
                        MaximumUploadBytesPerSecond = (settings.MaximumUploadBytesPerSecond * 8) / 1024;
                        UserAllowToChangeBandwidth = settings.IsUserAllowToChangeBandwidth;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SettingsViewModel - OnResetServerAddress  threw an exception");
            }
        }

        /// <summary>
        /// Asks the service to settle the clash between encryption being on and the policy
        /// forbidding it, then reloads everything through OnInitView on success or shows the
        /// service's detail text on failure.
        /// </summary>
        private void OnResolvEncryptionPoliceConflict()
        {
            Task.Factory.StartNew(() => 
            {
                try
                {
                    IsPolisyConflictDialogBoxOpen = false;
                    using (var api = new ApiProxyService())
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LoadingIndicatorVisibility = Visibility.Visible;
                            ViewEnable = false;
                        });

                        api.Connect();

                        SetEncryptionSettingsResult result = api.ResolvEncryptionPoliceConflict();

                        // Passwords are wiped on both outcomes so no secret stays in the view
                        // after the attempt.
                        if (result.ResultTyp == EncryptionSettingsResult.OK)
                        {
                            Password = Encryption.ToSecureString("");
                            PasswordConfirm = Encryption.ToSecureString("");
                            PasswordOld = Encryption.ToSecureString("");
                            SaveEncryptionSettingsResultText = "";
                            OnInitView();

                        }
                        else
                        {
                            SaveEncryptionSettingsResultText = result.ResultDetail != null ? result.ResultDetail : Resources.UnexpectedErrorHasOccurred;
                            Password = Encryption.ToSecureString("");
                            PasswordConfirm = Encryption.ToSecureString("");
                            PasswordOld = Encryption.ToSecureString("");
                        }


                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "OnResolvEncryptionPoliceConflict:");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LoadingIndicatorVisibility = Visibility.Collapsed;
                        ViewEnable = true;
                    });
                }
            });
        }

        /// <summary>
        /// Checks only Password against PasswordConfirm. If either is empty the pair is invalid but
        /// no error text shows, so the fields start quiet; "abc" against "abd" is invalid with
        /// PasswordDoesNotMatch; two equal non-empty values are valid.
        /// </summary>
        private void ValidatePassword()
        {
            string password = GetPassword(Password);
            string passwordConfirm = GetPassword(PasswordConfirm);

            if(string.IsNullOrEmpty(password) || string.IsNullOrEmpty(passwordConfirm))
            {
                ErrorPassowrdText = "";
                PasswordValid = false;
                return;
            }

            if(!password.Equals(passwordConfirm))
            {
                ErrorPassowrdText = Resources.PasswordDoesNotMatch;
                PasswordValid = false;
                return;
            }

            ErrorPassowrdText = "";
            PasswordValid = true;
        } 

        /// <summary>
        /// Save is allowed only when the object passed as the command parameter passes IsValid.
        /// </summary>
        protected bool CanSave(object obj)
        {
            return IsValid(obj as DependencyObject);
        }

        /// <summary>
        /// Loads the view state; it can be called from a background task or the UI thread, since
        /// only the loading indicator is switched through the dispatcher.
        /// </summary>
        protected override void OnInitView()
        {
            try 
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingIndicatorVisibility = Visibility.Visible;
                });
                using (var api = new ApiProxyService())
                {
                    api.Connect();

                    // The stored shortcut becomes the baseline for language comparisons and
                    // cancel.
                    _initialLanguage = api.GetKodoLanguage();
                    SelectedLanguageIndex = LocalizationHelper.ShortcutToIndex(_initialLanguage);

                    SaveEncryptionSettingsResultText = "";
                    EncryptionInfo encryptionInfo = api.IsEncriptionEnable();
                    IsEncryptionInfoValid = encryptionInfo.IsValid;

                    if (encryptionInfo.IsValid)
                    {
                        // CurrentEncryptionState is set before UseEncryption so the two already
                        // match when the UseEncryption setter compares them, and no warning dialog
                        // opens during loading.
                        CurrentEncryptionState = encryptionInfo.UseEncryption;
                        UseEncryption = encryptionInfo.UseEncryption;
                        IsEncryptionAllowed = encryptionInfo.EncryptionAllowed;
                        IsOldPasswordEmpty = encryptionInfo.EmptyEncryptionPassword;
                        Password = Encryption.ToSecureString("");
                        PasswordConfirm = Encryption.ToSecureString("");
                        PasswordOld = Encryption.ToSecureString("");
                        // The policy conflict dialog opens when encryption is on but the policy no
                        // longer allows it.
                        IsPolisyConflictDialogBoxOpen = CurrentEncryptionState == true && IsEncryptionAllowed == false;

                        // Encryption on without a stored password: the user is prompted to enter
                        // one.
                        if(UseEncryption == true && IsOldPasswordEmpty == true)
                        {
                            SaveEncryptionSettingsResultText = Resources.PleaseEnterYourPassword;
                        }

                    }
                    else
                    {
                        IsEncryptionAllowed = false;
                        UseEncryption = false;
                        CurrentEncryptionState = false;
                    }
                    
                    // The change-password button is shown only while encryption is on.
                    IsShowChangeEncryptionPasswordDialogBoxVisible = UseEncryption;
                    var settings = api.GetClientSettings();
                    if (settings != null)
                    {
                        MaximumDownloadBytesPerSecond = (settings.MaximumDownloadBytesPerSecond * 8) / 1024;
                        MaximumUploadBytesPerSecond = (settings.MaximumUploadBytesPerSecond * 8) / 1024;
                        UserAllowToChangeBandwidth = settings.IsUserAllowToChangeBandwidth;
                    }
                }

                // Reached only when every load call succeeded; on an exception the encryption info
                // is marked invalid so IsEncryptedEnable turns false.
                ViewEnable = true;
            }
            catch (Exception ex)
            {
                IsEncryptionInfoValid = false;
                Log.Error(ex, "SettingsViewModel - OnInit threw an exception");
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingIndicatorVisibility = Visibility.Collapsed;
                });
            }

        }

        /// <summary>
        /// The server switch and the bandwidth save use one connection. A failure of these calls is
        /// shown on the server address, and the language dialog still opens after it.
        /// </summary>
        protected void Save(object obj)
        {
            try
            {
                // All work runs on a background task; ContinueWith resets IsLoading whether the
                // task finished normally or not.
                Task.Factory.StartNew(() =>
                {
                    IsLoading = true;
                    try
                    {
                        using (var api = new ApiProxyService())
                        {
                            api.Connect();

                            // Case is ignored, so "Host.Local" and "host.local" count as the same
                            // address and no server change is sent. LoginToKodoServer opens its
                            // own connection.
                            if (!KodoServer.Equals(_initialServerAddress, StringComparison.InvariantCultureIgnoreCase))
                            {
                                api.ChangeServer(KodoServer);
                                LoginToKodoServer(KodoServer);
                            }

                            // The view's per-second values are converted back to bytes per second:
                            // 1024 gives 1024*1024/8 = 131072. IsBandwidthChangedByUser is set on
                            // each save.
                            var settings = new Core.Model.Configuration.ClientSettings();
                            settings.IsUserAllowToChangeBandwidth = UserAllowToChangeBandwidth;
                            settings.MaximumDownloadBytesPerSecond = (MaximumDownloadBytesPerSecond * 1024) / 8;
                            settings.MaximumUploadBytesPerSecond = (MaximumUploadBytesPerSecond * 1024) / 8;
                            settings.IsBandwidthChangedByUser = true;

                            api.SaveClientSettings(settings);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "SettingsViewModel - Save threw an exception");
                        RaiseError(true, "KodoServer", Resources.UnexpectedErrorHasOccurred);
                    }

                    // Runs after the try/catch, so the language dialog opens even when the server
                    // or bandwidth calls failed; confirming it goes to OnChangeLanguageConfirm.
                    string language = LocalizationHelper.IndexToShortcut(SelectedLanguageIndex);
                    if (!_initialLanguage.Equals(language, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsLanguageChangeDialogBoxOpen = true;
                    }
                    
                }).ContinueWith(t => IsLoading = false);
            }
            catch 
            {
            }
        }
        
        /// <summary>
        /// Sends the change that matches the current encryption state, then on the UI thread clears
        /// the passwords, closes the dialog for that state and reloads; on rejection it shows the
        /// service's detail or a generic error. The loading indicator is set before the task
        /// starts, so this must be called on the UI thread.
        /// </summary>
        protected void SaveEncryptionSettings()
        {
            LoadingIndicatorVisibility = Visibility.Visible;
            ViewEnable = false;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (var api = new ApiProxyService())
                    {
                        api.Connect();

                        SetEncryptionSettingsResult result = new SetEncryptionSettingsResult();

                        // The four states are mutually exclusive, so at most one of these calls
                        // runs.
                        if (IsChangeToEncryptionState == true)
                        {
                            result = api.SetEncryptionSettings(UseEncryption, Encryption.EncryptString(Password), Encryption.EncryptString(PasswordConfirm));
                        }

                        if (IsChangeToDecryptionState == true)
                        {
                            // Turning encryption off sends the old password in both slots, as no
                            // new password exists.
                            result = api.SetEncryptionSettings(UseEncryption, Encryption.EncryptString(PasswordOld), Encryption.EncryptString(PasswordOld));
                        }

                        if (IsEmptyPasswordState == true)
                        {
                            // With no stored password, the entered password is sent in both slots
                            // as the new password and its confirmation.
                            result = api.SetEncryptionSettings(UseEncryption, Encryption.EncryptString(Password), Encryption.EncryptString(Password));
                        }

                        if (IsChangePasswordState == true)
                        {
                            result = api.ChangeEncryptionPassword(Encryption.EncryptString(Password), Encryption.EncryptString(PasswordOld));
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (result.ResultTyp == EncryptionSettingsResult.OK)
                            {
                                Password = Encryption.ToSecureString("");
                                PasswordConfirm = Encryption.ToSecureString("");
                                PasswordOld = Encryption.ToSecureString("");
                                SaveEncryptionSettingsResultText = "";

                                // The state checks come before OnInitView, which reloads
                                // CurrentEncryptionState from the service; after the reload these
                                // checks would no longer see the state the call was made for.
                                if (IsChangeToEncryptionState == true)
                                {
                                    IsSetEncryptionPasswordDialogBoxOpen = false;
                                    IsSetPasswordConfirmationDialogBoxOpen = true;
                                }

                                if (IsChangeToDecryptionState == true)
                                {
                                    IsDencryptionDialogBoxOpen = false;
                                }

                                if (IsChangePasswordState == true)
                                {
                                    IsChangeEncryptionPasswordDialogBoxOpen = false;
                                    IsEncryptionPasswordChangedConfirmationDialogBoxOpen = true;
                                }

                                OnInitView();
                            }
                            else
                            {
                                SaveEncryptionSettingsResultText = result.ResultDetail != null ? result.ResultDetail : Resources.UnexpectedErrorHasOccurred;
                                Password = Encryption.ToSecureString("");
                                PasswordConfirm = Encryption.ToSecureString("");
                                PasswordOld = Encryption.ToSecureString("");
                            }
                        });

                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "SettingsViewModel - encryption threw an exception");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LoadingIndicatorVisibility = Visibility.Collapsed;
                        ViewEnable = true;
                    });
                }
            });
        }

        /// <summary>
        /// Tries an automatic login to the given address on its own connection; an empty address is
        /// skipped without error, a refused login marks KodoServer with HostUnavailable, and
        /// exceptions go to the caller.
        /// </summary>
        public void LoginToKodoServer(string serverIP)
        {
            if (string.IsNullOrEmpty(serverIP))
            {
                return;
            }

            using (var api = new ApiProxyService())
            {
                api.Connect();

                var result = api.TryAutoLogin(serverIP);
                if (result == false)
                {
                    RaiseError(true, "KodoServer", Resources.HostUnavailable);
                }
            }
        }

        /// <summary>
        /// Command properties are bound by the view; each gets its handler in the constructor.
        /// </summary>
        public ICommand ChangeEncryptionPasswordCommand { get; set; }

        public ICommand ChangeLanguageCancel { get; set; }

        public ICommand ChangeLanguageConfirm { get; set; }

        public ICommand DisableEncryptionCommand { get; set; }

        public ICommand DisableEncryptionWarningCommand { get; set; }

        public ICommand EnableEncryptionWarningCommand { get; set; }

        public ICommand EncryptionPasswordChangedConfirmationCommand { get; set; }

        public ICommand OpenLogFolder { get; set; }

        public ICommand PolicyConflictCancel { get; set; }

        public ICommand ResetSettings { get; set; }

        public ICommand ResolvEncryptionPoliceConflict { get; set; }

        public ICommand SaveEncryptionSettingsClicked { get; set; }

        public ICommand SaveSettingsClicked { get; set; }

        public ICommand SetEncryptionPasswordSaveCommand { get; set; }

        public ICommand SetPasswordConfirmationOkCommand { get; set; }

        public ICommand ShowChangeEncryptionPasswordDialogBoxCommand { get; set; }

    }
}
