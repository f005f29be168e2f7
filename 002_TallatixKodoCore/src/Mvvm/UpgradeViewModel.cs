/*
 * Polls the local service for an update on a timer, downloads the package into the application
 * data folder, and launches its installer when Upgrade is called. A check runs 20 seconds after
 * construction and then every 10 minutes, on a timer thread. A successful download sets
 * UpgradeInfo and IsUpdateAvailable, which raises UpgradeRequired; a forced update also raises
 * StartForceUpgrade. Once an update is available, later timer ticks do nothing. Upgrade reads the
 * last update result to choose the installer arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Policy;
using System.Threading;
using System.Windows.Input;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Serilog;

namespace Tallatix.Kodo.Core.Mvvm
{
    public class UpgradeViewModel : ViewModel
    {
        public event Action PackageInstalled;
        public event Action<bool> UpgradeRequired;
        /// <summary>
        /// Invoked only for an update flagged ForceInstallation, after the package has been
        /// downloaded and IsUpdateAvailable has been set.
        /// </summary>
        public Action StartForceUpgrade;

        private bool _isUpdateAvailable;

        private bool _isUpdateInProgress;

        /// <summary>
        /// Disposed in OnDispose, which stops further checks.
        /// </summary>
        private Timer _timer;

        private string _upgradeInfo;

        private string _versionAvailable;
        private UpdateDTO _updateDto;

        public UpgradeViewModel()
        {
            UpgradeClicked = new RelayCommand(Upgrade);

            // The first check fires after 20 seconds and then repeats every 10 minutes.
            _timer = new Timer((t) => { CheckIfUpdateAvailable(); });
            _timer.Change(new TimeSpan(0, 0, 20), new TimeSpan(0, 10, 0));
        }

        public static string ImageUrl
        {
            get { return "/Assets/Images/optionUP@32.png"; }
        }

        /// <summary>
        /// Setting true raises UpgradeRequired with the current update's force flag, so listeners
        /// learn whether the update is mandatory; setting false, or true with no update result,
        /// raises nothing extra.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return _isUpdateAvailable; }
            set
            {
                _isUpdateAvailable = value;
                RaisePropertyChanged("IsUpdateAvailable");
                if (value && _updateDto != null)
                {
                    UpgradeRequired?.Invoke(_updateDto.ForceInstallation);
                }
            }
        }

        public string UpgradeInfo
        {
            get { return _upgradeInfo; }
            set
            {
                _upgradeInfo = value;
                RaisePropertyChanged("UpgradeInfo");
            }
        }

        public ICommand UpgradeClicked { get; set; }

        /// <summary>
        /// The forced case adds the /qn switch for a quiet installation along with
        /// ACTUALIZATION=KodoUpdate; the normal case passes ACTUALIZATION=true instead. Both pass
        /// /norestart and REBOOT=ReallySuppress.
        /// </summary>
        public void Upgrade()
        {
            try
            {
                string args = "";
                if (_updateDto!=null && _updateDto.ForceInstallation)
                {
                    args = "ACTUALIZATION=KodoUpdate REBOOT=ReallySuppress /norestart /qn";
                }
                else
                {
                    args = "/norestart REBOOT=ReallySuppress ACTUALIZATION=true";
                }


                string pathToFile = Path.Combine(ApplicationConfigurationManager.AppData, "KodoUpdate.msi");
                // The installer is started only if the downloaded file exists; when it is missing
                // nothing is launched.
                if (File.Exists(pathToFile))
                {
                    var fileInfo = new FileInfo(pathToFile);
                    var process = new Process();
                    process.StartInfo.WorkingDirectory = fileInfo.DirectoryName;
                    process.StartInfo.FileName = fileInfo.Name;
                    process.StartInfo.Arguments = args;
                    process.StartInfo.CreateNoWindow = true;

                    Log.Information("Start Upgrade");

                    process.Start();
                }

                // PackageInstalled is raised whether or not a process was started, as long as no
                // exception occurred.
                if (PackageInstalled != null)
                {
                    PackageInstalled();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Upgrade error: ");
            }
        }

        /// <summary>
        /// Runs on the timer thread. It is skipped while another check is running or once an update
        /// is already available.
        /// </summary>
        protected void CheckIfUpdateAvailable()
        {
            // Marks whether this call set the in-progress flag, so only the call that set it
            // clears it in the finally block.
            var started = false;
            try
            {
                if (!_isUpdateInProgress && !IsUpdateAvailable)
                {
                    _isUpdateInProgress = started = true;

                    using (var api = new ApiProxyService())
                    {
                        api.Connect();

                        // The result is kept in a field because the IsUpdateAvailable setter and
                        // Upgrade both read it later.
                        _updateDto = api.IsUpdateRequired();

                        if (_updateDto != null)
                        {
                            _versionAvailable = _updateDto.Version;

                            if (!string.IsNullOrEmpty(_versionAvailable))
                            {
                                string destFile =
                                    Path.Combine(ApplicationConfigurationManager.AppData, "KodoUpdate.msi");

                                // UpgradeInfo and IsUpdateAvailable change only after the download
                                // reports success; a failed or empty-version result leaves them
                                // unchanged, so the next tick tries again.
                                if (api.DownloadPackage(_versionAvailable, destFile, _updateDto.ForceInstallation))
                                {
                                    UpgradeInfo = string.Format(Resources.UpgradeInfo, _versionAvailable);
                                    // Setting this raises UpgradeRequired before StartForceUpgrade
                                    // below, so listeners see the mandatory flag first.
                                    IsUpdateAvailable = true;

                                    if (_updateDto.ForceInstallation)
                                    {
                                        StartForceUpgrade?.Invoke();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Check For Updates error");
            }
            finally
            {
                if (started)
                    _isUpdateInProgress = false;
            }
        }

        protected override void OnDispose()
        {
            _timer.Dispose();
        }
    }
}
