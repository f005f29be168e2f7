/*
 * Drives a backup policy page: OnInitView loads the configuration from the API service, fetches
 * file extensions and management classes, and builds the applications and advanced child view
 * models around the same Settings object. Save and Reset each run on a background task that
 * disables their button through the UI dispatcher, replaces Settings with what the service
 * returns, pushes it to both child view models through UpdateView and re-enables the button in
 * finally. Button, tooltip and enabled states are computed from Settings, IsTsmAvailable and two
 * local flags, so the setters of those inputs re-raise the derived names.
 */
using Tallatix.Kodo.Core.Services.Api;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Properties;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class BackupPolicyViewModel : ViewModel
    {
        private BackupPolicyAdvancedViewModel _backupPolicyAdvancedViewModel;
        private BackupPolicyApplicationsViewModel _backupPolicyApplicationsViewModel;
        private bool _canChangePolicy;
        /// <summary>
        /// Local parts of the button states; the public getters combine them with Settings and
        /// IsTsmAvailable. They start true, so until a task runs the buttons depend only on those
        /// inputs.
        /// </summary>
        private bool _isResetButtonEnable = true;
        private bool _isSaveButtonEnable = true;
        private bool _isTsmAvailable;
        private int _selectedTab;
        private Settings _settings;
        public BackupPolicyViewModel()
        {
            // Save runs only when CanSave accepts the command parameter; Reset has no guard.
            Save = new RelayCommand<object>(SaveClicked, CanSave);
            Reset = new RelayCommand(ResetClicked);
        }

        /// <summary>
        /// The command parameter is cast with as, so a parameter of any other type reaches IsValid
        /// as null.
        /// </summary>
        protected bool CanSave(object obj)
        {
            return IsValid(obj as DependencyObject);
        }

        protected override void OnInitView()
        {
            try
            {
                using (var client = new ApiProxyService())
                {
                    client.Connect();
                    Settings = client.GetConfiguration();

                    // Assumed available until the management class query fails; it is set before
                    // that query so the catch can turn it off.
                    IsTsmAvailable = true;
                    CanChangePolicy = Settings.PolicyModificationAllowed;

                    var fileExtensions = client.GetFileExtensions();
                    List<string> mgmtClasses = new List<string>();
                    try
                    {
                        // A failure here is swallowed and only marks TSM unavailable; the child
                        // view models then receive the empty list.
                        mgmtClasses = client.GetMgmtClasses(Settings.Server, Settings.NodeName, Settings.GetPassword());
                    }
                    catch
                    {
                        IsTsmAvailable = false;
                    }

                    // Both child view models receive the same Settings, extension and class list
                    // references.
                    BackupPolicyApplicationsViewModel = new BackupPolicyApplicationsViewModel(Settings, fileExtensions, mgmtClasses);
                    BackupPolicyApplicationsViewModel.InitView(false);
                    BackupPolicyAdvancedViewModel = new BackupPolicyAdvancedViewModel(Settings, fileExtensions, mgmtClasses);
                    // Selecting tab 0 through the property also refreshes the applications view
                    // model from Settings.
                    SelectedTab = 0;
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so anything assigned before the failure keeps
                // its new value.
                Log.Error(e, "Error Backup policy init view.");
            }
        }

        protected void ResetClicked()
        {
            // The work runs off the UI thread; only the button flag changes are marshalled to the
            // dispatcher.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() => { IsResetButtonEnable = false; });
                    // Parallel.Invoke blocks until its single action returns, so Settings holds
                    // the reloaded configuration before the child view models are updated.
                    Parallel.Invoke(() =>
                    {
                        using (var client = new ApiProxyService())
                        {
                            client.Connect();
                            Settings = client.GetConfiguration();
                        }
                    });

                    BackupPolicyAdvancedViewModel.UpdateView(Settings);
                    BackupPolicyApplicationsViewModel.UpdateView(Settings);
                }
                catch (Exception e)
                {
                    Log.Error(e, "ResetClicked error.");
                }
                finally
                {
                    // Runs on success or failure, so a failed reload never leaves the local reset
                    // flag false.
                    Application.Current.Dispatcher.Invoke(() => { IsResetButtonEnable = true; });
                }
            });
        }

        protected void SaveClicked(object obj)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() => { IsSaveButtonEnable = false; });
                    using (var client = new ApiProxyService())
                    {
                        client.Connect();
                        // The returned configuration replaces Settings, whose setter re-raises the
                        // dependent button and tooltip names.
                        Settings = client.SaveBackupConfiguration(Settings);
                    }

                    BackupPolicyAdvancedViewModel.UpdateView(Settings);
                    BackupPolicyApplicationsViewModel.UpdateView(Settings);
                }
                catch (Exception e)
                {
                    Log.Error(e, "SaveClicked error.");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() => { IsSaveButtonEnable = true; });
                }
            });
        }

        public static string ImageUrl => "/Assets/Images/shield ok@32.png";

        public BackupPolicyAdvancedViewModel BackupPolicyAdvancedViewModel
        {
            get => _backupPolicyAdvancedViewModel;
            set 
            {
                _backupPolicyAdvancedViewModel = value;
                RaisePropertyChanged("BackupPolicyAdvancedViewModel");
            }
        }

        public BackupPolicyApplicationsViewModel BackupPolicyApplicationsViewModel
        {
            get => _backupPolicyApplicationsViewModel;
            set 
            {
                _backupPolicyApplicationsViewModel = value;
                RaisePropertyChanged("BackupPolicyApplicationsViewModel");
            } 
        }

        public bool CanChangePolicy
        {
            get => _canChangePolicy;
            set
            {
                _canChangePolicy = value;
                RaisePropertyChanged("CanChangePolicy");
            }
        }

        public bool IsResetButtonEnable
        {
            // Example: with Settings loaded, PolicyModificationAllowed true and TSM unavailable,
            // this is false whatever the local flag; with Settings null only the local flag
            // counts.
            get => Settings != null ? Settings.PolicyModificationAllowed && IsTsmAvailable && _isResetButtonEnable : _isResetButtonEnable;
            set 
            {
                _isResetButtonEnable = value;
                RaisePropertyChanged("IsResetButtonEnable");
            }
        }

        public bool IsSaveButtonEnable
        {
            // Null Settings gives false. If any Included or Excluded entry is custom, the result
            // is true regardless of policy, TSM or the local flag, so it stays true even while a
            // save is running; otherwise all three must be true.
            get => Settings != null ? (Settings.Included.FirstOrDefault(x => x.IsCustom) != null || Settings.Excluded.FirstOrDefault(x => x.IsCustom) != null ? true : Settings.PolicyModificationAllowed && IsTsmAvailable && _isSaveButtonEnable) : false;
            set
            {
                _isSaveButtonEnable = value;
                RaisePropertyChanged("IsSaveButtonEnable");
            }
        }

        public bool IsToolTipEnable => !IsSaveButtonEnable;

        public bool IsTsmAvailable
        {
            get => _isTsmAvailable;
            set
            {
                _isTsmAvailable = value;
                RaisePropertyChanged("IsTsmAvailable");
                // The save and reset states, tooltip flag and text depend on this value, so they
                // are re-notified with it.
                RaisePropertyChanged("IsSaveButtonEnable");
                RaisePropertyChanged("IsResetButtonEnable");
                RaisePropertyChanged("IsToolTipEnable");
                RaisePropertyChanged("TooltipText");
            }
        }

        public ICommand Reset { get; set; }

        public ICommand Save { get; set; }

        public int SelectedTab
        {
            get => _selectedTab;
            set
            {
                _selectedTab = value;
                RaisePropertyChanged("SelectedTab");

                // Tab 1 refreshes the advanced view model and any other value refreshes the
                // applications one; the null checks cover a selection made before OnInitView has
                // built them.
                switch (value)
                {
                    case 0:
                        BackupPolicyApplicationsViewModel?.UpdateView(Settings);
                        break;
                    case 1:
                        BackupPolicyAdvancedViewModel?.UpdateView(Settings);
                        break;
                    default:
                        BackupPolicyApplicationsViewModel?.UpdateView(Settings);
                        break;
                }
            }
        }

        public Settings Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                RaisePropertyChanged("Settings");
                // These getters read Settings, so they are re-raised whenever it is replaced.
                RaisePropertyChanged("IsSaveButtonEnable");
                RaisePropertyChanged("IsResetButtonEnable");
                RaisePropertyChanged("TooltipText");
            }
        }

        /// <summary>
        /// Empty without Settings; otherwise the policy text when modification is not allowed, else
        /// the TSM server text.
        /// </summary>
        public string TooltipText => Settings != null ? !Settings.PolicyModificationAllowed ? Resources.PolicesModyficationNotAllowed : Resources.TSMServerNotAvailable : "";
    }
}
