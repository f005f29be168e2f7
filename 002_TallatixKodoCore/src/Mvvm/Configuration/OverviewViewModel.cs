/*
 * Shows a backup overview: it pulls storage, policy and protection state from a service reached
 * through ApiProxyService, and exposes them as bound properties that raise change notifications.
 * OnInitView first refreshes the storage figures via ActualizeDate, then reads the protection
 * state, downgrades it when the quota is used up, and applies it through OnProtectedStatusChange,
 * which in turn refreshes the last-backup text. Pause and unpause commands tell the service to
 * stop or resume sending and update the panel to match. Every method that talks to the service
 * creates and connects its own ApiProxyService inside a using block, and logs and swallows
 * failures, so properties already set stay as they were. Several setters also raise notifications
 * for derived read-only properties such as visibilities, the displayed total and the toggle text,
 * so bindings on those recompute.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;
using Serilog;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Infrastructure.Helpers;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class OverviewViewModel : ViewModel
    {
        #region methods

        /// <summary>
        /// Wires the three commands, then applies UnProtected so PanelText and IsKodoPaused have
        /// values before any service call. The state is set through Application.Current.Dispatcher,
        /// and if that throws the error is only logged.
        /// </summary>
        public  OverviewViewModel()
        {
            OnPauseTimeSelected = new RelayCommand<int>(PauseKodo);
            OnUnPause = new RelayCommand(UnPauseKodo);
            OnGoToPolicyView = new RelayCommand(GoToPolicyView);

            OnProtectedStatusChange(ProtectionState.UnProtected);
        }

        /// <summary>
        /// Refreshes policy, file and storage figures from one GetDeviceStorageInfo call, plus a
        /// last-backup date taken from the device list.
        /// </summary>
        public void ActualizeDate()
        {
            try
            {

                using (var accessRemote = new ApiProxyService())
                {
                    accessRemote.Connect();
                    var applicationOverview =  accessRemote.GetDeviceStorageInfo();

                    PolicyName = applicationOverview.PolicyName;
                    CanUserModifyPolicy = applicationOverview.CanUserModifyPolicy;
                    // The explanatory text is empty when the user may modify the policy, so
                    // nothing shows beside an editable policy.
                    CanUserModifyPolicyText = applicationOverview.CanUserModifyPolicy ? "" : Resources.PolicyModificationDisableByAdmin;
                    TotalFiles = applicationOverview.TotalFiles;

                    TotalDataDedup = applicationOverview.TotalDataDedup;

                    TotalData = applicationOverview.TotalData;
                    // A quota or threshold of zero or less counts as not set, which selects the
                    // plain "data occupies" text below.
                    IsQuotaSet = applicationOverview.TotalDataQuota > 0;
                    IsThresholdSet = applicationOverview.TotalDataWarningThreshold > 0;

                    var devices = accessRemote.GetAllDevice();
                    if (devices != null)
                    {

                        // The device is matched by Guid. If the list is null or has no match,
                        // _lastBackupDate keeps its earlier value.
                        var device = devices.FirstOrDefault(d => d.Guid == applicationOverview.DeviceGuid);
                        if (device != null)
                        {
                            _lastBackupDate = device.LastBackupDate;
                        }
                    }

                    if (IsQuotaSet)
                    {
                        Threshold = applicationOverview.TotalDataWarningThreshold;
                        // Not rounded: a threshold of 80 GB on a 100 GB quota gives 80.
                        ThresholdPercentage = ((double)applicationOverview.TotalDataWarningThreshold / applicationOverview.TotalDataQuota) * 100;

                        Quota = applicationOverview.TotalDataQuota;
                        // Uses the TotalData property set above, so that assignment must come
                        // first; 45 GB of a 120 GB quota gives 37.5. Threshold, Quota and these
                        // percentages are only updated when a quota is set, otherwise they keep
                        // their previous values.
                        QuotaPercentageUsed = Math.Round(((double)TotalData / applicationOverview.TotalDataQuota) * 100, 2);

                        StorageCapasityText = string.Format(Resources.QuotaCapaityText,
                                                                            QuotaPercentageUsed,
                                                                            StringsUtils.SizeSuffix(TotalData),
                                                                            StringsUtils.SizeSuffix(applicationOverview.TotalDataQuota));
                    }
                    else
                    {
                        StorageCapasityText =  string.Format(Resources.YourDataOccupy, StringsUtils.SizeSuffix(TotalData));
                    }

                    // Guards the division; with zero total data, DeduplicationPercentage keeps its
                    // earlier value.
                    if (applicationOverview.TotalData > 0)
                    {
                        // Share saved by deduplication, to one decimal: 200 total and 150
                        // deduplicated give (200 - 150) / 200 * 100 = 25.0.
                        DeduplicationPercentage = Math.Round(((double)(applicationOverview.TotalData - TotalDataDedup) / applicationOverview.TotalData) * 100, 1);
                    }

                    // Depends on CurrentState as it stands now. During OnInitView this is still
                    // the previous state, so OnProtectedStatusChange calls it again once the new
                    // state is applied.
                    SetLastBackupDate();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "ActualizeDate error:");
            }
        }

        /// <summary>
        /// Applies a protection state to the panel synchronously on the UI thread via
        /// Dispatcher.Invoke, so it can be called from any thread. ProtectedDisable is the only
        /// state handled here that marks the panel as paused. A state not listed leaves the
        /// properties unchanged but still refreshes the last-backup text.
        /// </summary>
        public  void OnProtectedStatusChange(ProtectionState status)
        {
            try
            {
                switch (status)
                {
                    case  ProtectionState.Protected:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CurrentState = status;
                            PanelText = Resources.YouAreProtected;
                            IsKodoPaused = false;
                        });
                        break;
                    case  ProtectionState.ProtectedDisable:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CurrentState = status;
                            PanelText = Resources.Disabled;
                            IsKodoPaused = true;
                        });
                        break;
                    case  ProtectionState.UnProtected:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsKodoPaused = false;
                            CurrentState = status;
                            PanelText = Resources.YouAreNotProtected;
                        });
                        break;

                    case  ProtectionState.BackupInProgres:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IsKodoPaused = false;
                            CurrentState = status;
                            PanelText = Resources.BackupInProgress;
                        });
                        break;
                }

                // Runs on the calling thread after the Invoke has completed, so it sees the
                // CurrentState just assigned.
                SetLastBackupDate();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "OnProtectedStatusChange error: ");
            }
        }

        /// <summary>
        /// ActualizeDate must run first so IsQuotaSet and QuotaPercentageUsed are current before
        /// the quota check. It opens its own connection separate from this one.
        /// </summary>
        protected override void OnInitView()
        {
            try
            {
                using (var accessRemote = new ApiProxyService())
                {
                    accessRemote.Connect();
                    ActualizeDate();
                    var state = accessRemote.GetProtectedState();
                    if (state == ProtectionState.Protected && IsQuotaSet)
                    {
                        // A Protected report with 100 percent or more of the quota used is shown
                        // as UnProtected; a Protected report with 99.99 stays Protected.
                        if (QuotaPercentageUsed >=100)
                        {
                            state = ProtectionState.UnProtected;
                        }
                    }

                    OnProtectedStatusChange(state);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Overview Init error:");
            }
        }

        /// <summary>
        /// ShowPolicyView is assigned from outside; while it is null this command does nothing.
        /// </summary>
        private void GoToPolicyView()
        {
            if (ShowPolicyView != null)
                ShowPolicyView();
        }

        /// <summary>
        /// selectedTime is a number of minutes, or -1 for a pause that lasts until the next
        /// restart.
        /// </summary>
        private  void PauseKodo(int selectedTime)
        {
            try
            {
                IsExpanded = false;
                using (var accessRemote = new ApiProxyService())
                {
                    // The panel switches to the disabled state before Connect, so if Connect or
                    // the pause call throws, the panel keeps the disabled state set here.
                    OnProtectedStatusChange(ProtectionState.ProtectedDisable);
                    accessRemote.Connect();
                    var pausingTimeInMilliseconds = 0;
                    if (selectedTime == -1)
                    {
                        // int.MaxValue milliseconds is passed as the open-ended pause, and the
                        // text set here replaces the one from OnProtectedStatusChange.
                        accessRemote.PausingSendingFor(int.MaxValue);
                        PanelText = Resources.DisabledUntilNextRestart;
                    }
                    else
                    {
                        // selectedTime is in minutes; 15 becomes 15 * 1000 * 60 = 900000 ms. This
                        // is int arithmetic, so a value above 35791 minutes overflows.
                        pausingTimeInMilliseconds = selectedTime * 1000 * 60;
                        accessRemote.PausingSendingFor(pausingTimeInMilliseconds);
                        // Shows only the clock time of the end of the pause: 15 minutes at 14:50
                        // gives "15:05", with no date even if the pause crosses midnight.
                        PanelText = Resources.DisabledUntil +" "+ DateTime.Now.AddMilliseconds(pausingTimeInMilliseconds).ToString("HH:mm");
                    }
                    // Already true from ProtectedDisable. Setting it again re-raises the
                    // visibility and toggle-text notifications after PanelText changed.
                    IsKodoPaused = true;
                }
            }
            catch (Exception exception)
            {
                // Records the requested pause length next to the error so the failing input can be
                // seen in the log.
                Log.Debug("SelectedTime: {time}", selectedTime);
                Log.Error(exception, "OverviewViewModel --- PauseKodo threw an exception");
            }
        }

        /// <summary>
        /// Refreshes LastBackupText only while the state is BackupInProgres or Protected. In every
        /// other state the text keeps its last value.
        /// </summary>
        private void SetLastBackupDate()
        {
            try
            {
                if (CurrentState == ProtectionState.BackupInProgres ||
                    CurrentState == ProtectionState.Protected)
                {
                    using (var accessRemote = new ApiProxyService())
                    {
                        accessRemote.Connect();
                        var lastBackupDone = accessRemote.GetLastBackupDone();
                        // A null reply keeps the date previously taken from the device list in
                        // ActualizeDate.
                        if (lastBackupDone != null)
                        {
                            _lastBackupDate = lastBackupDone;
                        }
                    }

                    // Dates in 1971 or earlier give an empty text rather than a last-backup line.
                    if (_lastBackupDate != null && _lastBackupDate.Value.Year > 1971)
                    {
                        // The date is appended with the default DateTime formatting, so its layout
                        // follows the current culture.
                        LastBackupText = Resources.LastSynchronizationComplited +
                                         _lastBackupDate;
                    }
                    else
                    {
                        LastBackupText = "";
                    }
                }
                
            }
            catch (Exception exception)
            {
                Log.Error(exception, "SetLastBackupDate error: ");
            }
        }

        /// <summary>
        /// Resumes sending and then asks the service for the actual state rather than assuming
        /// Protected. Unlike OnInitView, this applies no quota check.
        /// </summary>
        private  void UnPauseKodo()
        {
            try
            {
                IsExpanded = false;
                using (var accessRemote = new ApiProxyService())
                {
                    accessRemote.Connect();
                    // Resume must be sent before GetProtectedState so the state read reflects the
                    // unpause.
                    accessRemote.UnPausingSending();
                    var actualProtectedState = accessRemote.GetProtectedState();
                    OnProtectedStatusChange(actualProtectedState);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "OverviewViewModel --- UnPauseKodo threw an exception");
            }
        }

        #endregion

        /// <summary>
        /// Shared by ActualizeDate, which fills it from the device list, and SetLastBackupDate,
        /// which overwrites it with a non-null service value.
        /// </summary>
        private DateTime? _lastBackupDate;

        public static string ImageUrl { get { return "/Assets/Images/pulpit@32.png"; } }

        public bool CanUserModifyPolicy
        {
            get => _canUserModifyPolicy;
            set
            {
                _canUserModifyPolicy = value;
                RaisePropertyChanged("CanUserModifyPolicy");
            }
        }

        private bool _canUserModifyPolicy;

        public string CanUserModifyPolicyText
        {
            get => _canUserModifyPolicyText;

            set
            {
                _canUserModifyPolicyText = value;
                RaisePropertyChanged("CanUserModifyPolicyText");
            }
        }

        private string _canUserModifyPolicyText;

        public ProtectionState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;
                RaisePropertyChanged("CurrentState");
            }
        }

        /// <summary>
        /// Starts as UnProtected, matching the state the constructor applies.
        /// </summary>
        private ProtectionState _currentState = ProtectionState.UnProtected;

        /// <summary>
        /// Recomputed on each read; the TotalDataDedup setter raises its notification.
        /// </summary>
        public Visibility DataDuplicationVisibility
        {
            get
            {
                if (TotalDataDedup > 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public double DeduplicationPercentage
        {
            get => _deduplicationPercentage;
            set
            {
                _deduplicationPercentage = value;

                RaisePropertyChanged("DeduplicationPercentage");
            }
        }

        private double _deduplicationPercentage;

        /// <summary>
        /// Prefers the deduplicated size when it is positive, otherwise falls back to the raw
        /// total.
        /// </summary>
        public long DisplayedTotalData
        {
            get
            {
                if (TotalDataDedup > 0)
                {
                    return TotalDataDedup;
                }
                else
                {
                    return TotalData;
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                RaisePropertyChanged("IsExpanded");
            }
        }

        private bool _isExpanded;

        /// <summary>
        /// Besides its own notification, raises those for the two visibilities and
        /// ToggleButtonText, which derive from this flag.
        /// </summary>
        public bool IsKodoPaused
        {
            get => _isKodoPaused;

            set
            {
                _isKodoPaused = value;
                RaisePropertyChanged("IsKodoPaused");
                RaisePropertyChanged(nameof(PauseForVisibility));
                RaisePropertyChanged(nameof(StartNowVisibility));
                RaisePropertyChanged("ToggleButtonText");
            }
        }
        private bool _isKodoPaused;

        public bool IsQuotaSet
        {
            get => _isQuotaSet;

            set
            {
                _isQuotaSet = value;
                RaisePropertyChanged("IsQuotaSet");
            }
        }

        private bool _isQuotaSet;

        public bool IsThresholdSet
        {
            get => _isThresholdSet;

            set
            {
                _isThresholdSet = value;
                RaisePropertyChanged("IsThresholdSet");
            }
        }

        private bool _isThresholdSet;

        public string LastBackupText
        {
            get => _lastBackupText;

            set
            {
                _lastBackupText = value;
                RaisePropertyChanged("LastBackupText");
            }
        }

        private string _lastBackupText;

        public string PanelText
        {
            get => _panelText;

            set
            {
                _panelText = value;
                RaisePropertyChanged("PanelText");
            }
        }

        private string _panelText;

        /// <summary>
        /// Visible while not paused, and always the opposite of StartNowVisibility.
        /// </summary>
        public Visibility PauseForVisibility { get { return IsKodoPaused == false ? Visibility.Visible : Visibility.Collapsed; } }

        public string PolicyName
        {
            get => _policyName;
            set
            {
                _policyName = value;
                RaisePropertyChanged("PolicyName");
            }
        }

        private string _policyName;

        public long Quota
        {
            get => _quota;

            set
            {
                _quota = value;
                RaisePropertyChanged("Quota");
            }
        }

        private long _quota;

        public double QuotaPercentageUsed
        {
            get => _quotaPercentageUsed;

            set
            {
                _quotaPercentageUsed = value;
                RaisePropertyChanged("QuotaPercentageUsed");
            }
        }

        private double _quotaPercentageUsed;

        /// <summary>
        /// Visible only while paused, so exactly one of the pause and start controls shows.
        /// </summary>
        public Visibility StartNowVisibility { get { return IsKodoPaused == true ? Visibility.Visible : Visibility.Collapsed; } }

        public string StorageCapasityText
        {
            get => _storageCapasityText;
            set
            {
                _storageCapasityText = value;
                RaisePropertyChanged("StorageCapasityText");
            }
        }
        /// <summary>
        /// Empty rather than null until the first refresh.
        /// </summary>
        private string _storageCapasityText = "";

        public long Threshold
        {
            get => _threshold;

            set
            {
                _threshold = value;
                RaisePropertyChanged("Threshold");
            }
        }

        private long _threshold;

        public double ThresholdPercentage
        {
            get => _thresholdPercentage;

            set
            {
                _thresholdPercentage = value;
                RaisePropertyChanged("ThresholdPercentage");
            }
        }

        private double _thresholdPercentage;

        /// <summary>
        /// Derived from IsKodoPaused, whose setter raises this notification.
        /// </summary>
        public string ToggleButtonText
        {
            get
            {
                if (IsKodoPaused)
                    return Resources.Paused;
                else
                    return Resources.Enabled;
            }
        }

        /// <summary>
        /// Also notifies DisplayedTotalData, which falls back to this value when there is no
        /// deduplicated size.
        /// </summary>
        public long TotalData
        {
            get => _totalData;

            set
            {
                _totalData = value;
                RaisePropertyChanged("TotalData");
                RaisePropertyChanged("DisplayedTotalData");
            }
        }

        private long _totalData;

        /// <summary>
        /// Notifies both DisplayedTotalData and DataDuplicationVisibility, since each switches on
        /// whether this is positive.
        /// </summary>
        public long TotalDataDedup
        {
            get => _totalDataDedup;
            set
            {
                _totalDataDedup = value;
                RaisePropertyChanged("TotalDataDedup");
                RaisePropertyChanged("DisplayedTotalData");
                RaisePropertyChanged("DataDuplicationVisibility");
            }
        }

        private long _totalDataDedup;

        public long TotalFiles
        {
            get => _totalFiles;
            set
            {
                _totalFiles = value;
                RaisePropertyChanged("TotalFiles");
            }
        }

        private long _totalFiles;

        public ICommand OnGoToPolicyView { get; set; }

        public ICommand OnPauseTimeSelected { get; set; }

        public ICommand OnUnPause { get; set; }

        /// <summary>
        /// A public delegate field rather than an event; the host assigns it, and GoToPolicyView
        /// invokes it.
        /// </summary>
        public Action ShowPolicyView;
    }
}
