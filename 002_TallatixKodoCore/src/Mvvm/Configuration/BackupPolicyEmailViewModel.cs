/*
 * Exposes one backup email setting object to bindings: nearly every property reads and writes
 * straight through to that object and raises a change notification under its own name. The
 * constructor swaps a null setting for a new default one, copies the supplied management class
 * names, and fetches the email client type list from the API service once. UpdateView later
 * replaces the wrapped object and re-raises every bindable name, so views re-read their values
 * from the new object. Closing goes through the CloseEmailPopupClick command, which raises OnClose
 * with this instance as sender.
 */
using Serilog;
using Tallatix.Kodo.Core.Services.Api;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Properties;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class BackupPolicyEmailViewModel : ViewModel
    {
        /// <summary>
        /// The wrapped setting. The pass-through properties read and write this object directly, so
        /// edits made through the view land in the caller's setting object rather than in a
        /// separate copy held here.
        /// </summary>
        private BackupEmailSetting _backupEmailSetting;

        private ObservableCollection<EmailClientType> _emailClientTypes;

        private ObservableCollection<string> _managmentClasses;

        private bool _policyModificationAllowed;

        private EmailClientType _selectedEmailClientType;

        /// <summary>
        /// Raised by CloseEmailPopupClick; handlers receive this view model as sender and
        /// EventArgs.Empty.
        /// </summary>
        public event EventHandler OnClose;

        public BackupPolicyEmailViewModel(BackupEmailSetting backupEmailSetting, bool policyModificationAllowed, List<string> managmentClasses)
        {
            _backupEmailSetting = CheckBackupEmailSetting(backupEmailSetting);
            // The caller's list is copied into a new observable collection, so later changes to
            // that list are not seen here.
            _managmentClasses = new ObservableCollection<string>(managmentClasses);

            CloseEmailPopupClick = new RelayCommand(() => OnClose.Invoke(this, EventArgs.Empty));

            // The proxy is connected, queried and disposed within this block; an exception from
            // Connect or GetEmailClientTypes is not caught here and leaves the constructor.
            using (var apiProxyService = new ApiProxyService())
            {
                apiProxyService.Connect();
                EmailClientTypes = new ObservableCollection<EmailClientType>(apiProxyService.GetEmailClientTypes());
            }

            PolicyModificationAllowed = policyModificationAllowed;
        }

        /// <summary>
        /// Swaps in another setting object, or a default one for null, while keeping this view
        /// model. The properties hold no copies of their values, so raising each name is enough for
        /// bindings to show the new values; the two lists and PolicyModificationAllowed are not
        /// changed here but are raised as well.
        /// </summary>
        public void UpdateView(BackupEmailSetting backupEmailSettings)
        {
            _backupEmailSetting = CheckBackupEmailSetting(backupEmailSettings);

            RaisePropertyChanged("ClientTypeId");
            RaisePropertyChanged("CopyToTemp");
            RaisePropertyChanged("DayOfMonth");
            RaisePropertyChanged("Days");
            RaisePropertyChanged("Frequency");
            RaisePropertyChanged("BackupTime");
            RaisePropertyChanged("IsMondaySelected");
            RaisePropertyChanged("IsTuesdaySelected");
            RaisePropertyChanged("IsWednesdaySelected");
            RaisePropertyChanged("IsThursdaySelected");
            RaisePropertyChanged("IsFridaySelected");
            RaisePropertyChanged("IsSaturdaySelected");
            RaisePropertyChanged("IsSundaySelected");
            RaisePropertyChanged("MgmtClass");
            RaisePropertyChanged("SelectedEmailClientType");
            RaisePropertyChanged("EmailClientTypes");
            RaisePropertyChanged("ManagmentClasses");
            RaisePropertyChanged("PolicyModificationAllowed");
        }

        /// <summary>
        /// Returns the given setting, or a new default BackupEmailSetting when it is null, so
        /// _backupEmailSetting is never null and the getters can dereference it without checks.
        /// </summary>
        private BackupEmailSetting CheckBackupEmailSetting(BackupEmailSetting backupEmailSettings)
        {
            if (backupEmailSettings != null)
            {
                return backupEmailSettings;
            }

            return new BackupEmailSetting();
        }
        
        public DateTime BackupTime
        {
            get => _backupEmailSetting.BackupTime;
            set
            {
                _backupEmailSetting.BackupTime = value;
                RaisePropertyChanged("BackupTime");
            }
        }

        public int? ClientTypeId
        {
            get => _backupEmailSetting.ClientTypeId;
            set
            {
                _backupEmailSetting.ClientTypeId = value;
                // Clears the stored client type object so it cannot name a different type than the
                // id just set.
                _backupEmailSetting.ClientType = null;
                RaisePropertyChanged("ClientTypeId");
            }
        }

        public ICommand CloseEmailPopupClick { get; set; }

        public bool CopyToTemp
        {
            get => _backupEmailSetting.CopyToTemp;
            set
            {
                _backupEmailSetting.CopyToTemp = value;
                RaisePropertyChanged("CopyToTemp");
            }
        }

        public int? DayOfMonth
        {
            get => _backupEmailSetting.DayOfMonth;
            set
            {
                _backupEmailSetting.DayOfMonth = value;
                RaisePropertyChanged("DayOfMonth");
            }
        }

        /// <summary>
        /// Stored as given, with no range check, as are DayOfMonth and Frequency.
        /// </summary>
        public BackupDays Days
        {
            get => _backupEmailSetting.Days;
            set
            {
                _backupEmailSetting.Days = value;
                RaisePropertyChanged("Days");
            }
        }

        public ObservableCollection<EmailClientType> EmailClientTypes
        {
            get => _emailClientTypes;
            set
            {
                _emailClientTypes = value;
                RaisePropertyChanged("EmailClientTypes");
            }
        }

        public FrequencyType Frequency
        {
            get => _backupEmailSetting.Frequency;
            set
            {
                _backupEmailSetting.Frequency = value;
                RaisePropertyChanged("Frequency");
            }
        }

        /// <summary>
        /// Each of the seven day flags maps to its own field on the setting and is raised by name
        /// in UpdateView.
        /// </summary>
        public bool IsFridaySelected
        {
            get => _backupEmailSetting.IsFridaySelected;
            set
            {
                _backupEmailSetting.IsFridaySelected = value;
                RaisePropertyChanged("IsFridaySelected");
            }
        }

        public bool IsMondaySelected
        {
            get => _backupEmailSetting.IsMondaySelected;
            set
            {
                _backupEmailSetting.IsMondaySelected = value;
                RaisePropertyChanged("IsMondaySelected");
            }
        }

        public bool IsSaturdaySelected
        {
            get => _backupEmailSetting.IsSaturdaySelected;
            set
            {
                _backupEmailSetting.IsSaturdaySelected = value;
                RaisePropertyChanged("IsSaturdaySelected");
            }
        }

        public bool IsSundaySelected
        {
            get => _backupEmailSetting.IsSundaySelected;
            set
            {
                _backupEmailSetting.IsSundaySelected = value;
                RaisePropertyChanged("IsSundaySelected");
            }
        }

        public bool IsThursdaySelected
        {
            get => _backupEmailSetting.IsThursdaySelected;
            set
            {
                _backupEmailSetting.IsThursdaySelected = value;
                RaisePropertyChanged("IsThursdaySelected");
            }
        }

        public bool IsTuesdaySelected
        {
            get => _backupEmailSetting.IsTuesdaySelected;
            set
            {
                _backupEmailSetting.IsTuesdaySelected = value;
                RaisePropertyChanged("IsTuesdaySelected");
            }
        }

        public bool IsWednesdaySelected
        {
            get => _backupEmailSetting.IsWednesdaySelected;
            set
            {
                _backupEmailSetting.IsWednesdaySelected = value;
                RaisePropertyChanged("IsWednesdaySelected");
            }
        }

        /// <summary>
        /// Replacing the collection raises ManagmentClasses; adding or removing items relies on the
        /// collection's own notifications.
        /// </summary>
        public ObservableCollection<string> ManagmentClasses
        {
            get => _managmentClasses;
            set
            {
                _managmentClasses = value;
                RaisePropertyChanged("ManagmentClasses");
            }
        }

        public string MgmtClass
        {
            get => _backupEmailSetting.MgmtClass;
            set
            {
                _backupEmailSetting.MgmtClass = value;
                RaisePropertyChanged("MgmtClass");
            }
        }

        /// <summary>
        /// Kept in this view model rather than in the setting object, so UpdateView leaves its
        /// value unchanged.
        /// </summary>
        public bool PolicyModificationAllowed
        {
            get => _policyModificationAllowed;
            set
            {
                _policyModificationAllowed = value;
                RaisePropertyChanged("PolicyModificationAllowed");
            }
        }

        /// <summary>
        /// Held only in this view model: setting it changes neither ClientTypeId nor anything in
        /// the wrapped setting, and UpdateView does not reset it.
        /// </summary>
        public EmailClientType SelectedEmailClientType
        {
            get => _selectedEmailClientType;
            set
            {
                _selectedEmailClientType = value;
                RaisePropertyChanged("SelectedEmailClientType");
            }
        }
    }
}
