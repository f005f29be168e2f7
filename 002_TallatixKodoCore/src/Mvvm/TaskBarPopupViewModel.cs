/*
 * Backs the tray popup. OnInitView asks the local service for the protection state and both
 * history lists, and the pause and resume commands change sending on the service and then update
 * the shown state. SetState is the one place that turns a ProtectionState into CurrentState,
 * IsKodoPaused and StatusText, so those three stay consistent. Every call opens its own
 * ApiProxyService connection, and failures are logged rather than shown.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Mvvm
{
    /// <summary>
    /// Tray popup: the protection state, the latest history, pause and resume, and a way back to
    /// the main window. A state changed here is reported through StatusChange.
    /// </summary>
    public class TaskBarPopupViewModel : ViewModel
    {
        /// <summary>
        /// Starts as unprotected, with matching text, until OnInitView reads the real state.
        /// </summary>
        private ProtectionState _currentState = ProtectionState.UnProtected;
        /// <summary>
        /// Empty lists rather than null, so the bindings have something to show before loading.
        /// </summary>
        private List<NotificationHistory> _filesHistory = new List<NotificationHistory>();
        private bool _isKodoPaused;
        private List<NotificationHistory> _kodoHistory = new List<NotificationHistory>();
        private string _statusText = Resources.YouAreNotProtected;

        public event Action ShowKodoWindows;

        public event Action<ProtectionState> StatusChange;

        public TaskBarPopupViewModel()
        {
            // The command parameter is the number of minutes, which is passed straight to Pause.
            OnPauseTimeSelected = new RelayCommand<int>(Pause);
            OnUnPause = new RelayCommand(UnPause);
            ShowKodoWindowsClick = new RelayCommand(() => ShowKodoWindows?.Invoke());
        }

        public ProtectionState CurrentState
        {
            get { return _currentState; }
            set
            {
                _currentState = value;
                RaisePropertyChanged("CurrentState");
            }
        }

        public List<NotificationHistory> FilesHistory
        {
            get { return _filesHistory; }
            set
            {
                _filesHistory = value;
                RaisePropertyChanged("FilesHistory");
            }
        }

        public bool IsKodoPaused
        {
            get { return _isKodoPaused; }
            set
            {
                _isKodoPaused = value;
                RaisePropertyChanged("IsKodoPaused");
            }
        }

        public List<NotificationHistory> KodoHistory
        {
            get { return _kodoHistory; }
            set
            {
                _kodoHistory = value;
                RaisePropertyChanged("KodoHistory");
            }
        }

        /// <summary>
        /// Minutes to pause for; -1 pauses until the next restart.
        /// </summary>
        public ICommand OnPauseTimeSelected { get; set; }

        public ICommand OnUnPause { get; set; }

        public ICommand ShowKodoWindowsClick { get; set; }

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                RaisePropertyChanged("StatusText");
            }
        }

        protected override void OnInitView()
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    SetState(api.GetProtectedState());
                    // A null list from the service is replaced with an empty one.
                    KodoHistory = api.GetKodoHistoryList() ?? new List<NotificationHistory>();
                    FilesHistory = api.GetFilesHistoryList() ?? new List<NotificationHistory>();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TaskBarPopupViewModel OnInitView error:");
                // If the service can't be reached, the popup shows unprotected, and the history
                // lists keep their previous values.
                SetState(ProtectionState.UnProtected);
            }
        }

        private void Pause(int minutes)
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    // The service is given minutes times 60000: 5 minutes becomes 5 × 1000 × 60 =
                    // 300000, while -1 becomes int.MaxValue.
                    api.PausingSendingFor(minutes == -1 ? int.MaxValue : minutes * 1000 * 60);
                }
                // The state is set locally without asking the service again. If the call above
                // throws, neither the state nor StatusChange changes.
                SetState(ProtectionState.ProtectedDisable);
                StatusChange?.Invoke(ProtectionState.ProtectedDisable);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TaskBarPopupViewModel Pause error:");
            }
        }

        private void SetState(ProtectionState state)
        {
            CurrentState = state;
            // Only ProtectedDisable counts as paused.
            IsKodoPaused = state == ProtectionState.ProtectedDisable;
            switch (state)
            {
                case ProtectionState.Protected:
                    StatusText = Resources.YouAreProtected;
                    break;
                case ProtectionState.ProtectedDisable:
                    StatusText = Resources.Disabled;
                    break;
                case ProtectionState.BackupInProgres:
                    StatusText = Resources.BackupInProgress;
                    break;
                // UnProtected and any other state show the not-protected text.
                default:
                    StatusText = Resources.YouAreNotProtected;
                    break;
            }
        }

        private void UnPause()
        {
            try
            {
                using (var api = new ApiProxyService())
                {
                    api.Connect();
                    api.UnPausingSending();
                    // After resuming, the actual state is read back, since it may be Protected or
                    // BackupInProgres rather than one fixed value.
                    var state = api.GetProtectedState();
                    SetState(state);
                    StatusChange?.Invoke(state);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TaskBarPopupViewModel UnPause error:");
            }
        }
    }
}
