/*
 * Handles client self-update: asking the Kodo server whether a newer package is eligible,
 * downloading and launching its MSI installer, and confirming the update on a later run.
 * IsUpgradeRequired logs in with the stored client credentials and returns the target version and
 * whether installation should be quiet. DownloadPackage fetches the MSI for the OS architecture,
 * starts msiexec and records the running version in version.txt under the install directory.
 * CheckLastVersion later reads that file and, if the running version is higher, sends a
 * successful-update notification, and DeleteVersionFile removes the file. Errors are logged and
 * swallowed, and failure is reported by returning false or null.
 */
using Newtonsoft.Json;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Reguests;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Diagnostics;
using System.IO;

namespace Tallatix.Kodo.Core.Services
{
    public class UpdateService: LogService
    {
        public UpdateService():base()
        {
            
        }
        /// <summary>
        /// Exceptions are only logged, so callers get no signal whether the file is gone.
        /// </summary>
        public static void DeleteVersionFile()
        {
            try
            {
                var versionFilePath = Path.Combine(ApplicationConfigurationManager.InstallDir, "version.txt");
                if (File.Exists(versionFilePath))
                    File.Delete(versionFilePath);

            }
            catch (Exception ex)
            {        
                Log.Error(ex,"DeleteVersionFile error:");
            }
        }
        public void CheckLastVersion()
        {
            try
            {
                var lastversion = ApplicationConfigurationManager.ProductVersion;
                var versionFilePath = Path.Combine(ApplicationConfigurationManager.InstallDir, "version.txt");
                // If version.txt is absent or its first line is empty, nothing is logged or sent.
                if (File.Exists(versionFilePath))
                    using (FileStream fs = new FileStream(versionFilePath, FileMode.Open))
                    {
                        using (StreamReader reader = new StreamReader(fs))
                        {

                            var line = reader.ReadLine();
                            if (!String.IsNullOrEmpty(line))
                            {
                                var installversion = new Version(line);
                                var currentversion = new Version(lastversion);

                                if (currentversion > installversion)
                                {
                                    NotificationService.Instance.SendNotification(new Notification(NotificationType.ClientUpdateSuccesfull, NotificationCategory.KodoHistory));
                                }
                                // This is logged for any non-empty version line, whether or not
                                // the notification was sent.
                                Log.Information("Updated Successfully.");
                            }
                        }
                    }
            }
            catch (Exception ex)
            {        
                Log.Error(ex,"CheckLastVersion:");
            }

        }

        /// <summary>
        /// Returns true only when settings exist, the download is non-empty and msiexec was
        /// started; every other outcome returns false, and a caught exception also triggers
        /// SendLogs.
        /// </summary>
        public bool DownloadPackage(string version, string destinationPath, bool forceInstallation)
        {
            string msiarch = String.Empty;
            
            try
            {             
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    var setting = configurationService.GetSettings();

                    if (setting == null)
                    {
                        return false;
                    }

                    msiarch = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                    var download = new PackageDownloadService(setting.KodoServer);

                    // The path is built from the version and architecture, e.g. version 3.2.1 on a
                    // 64-bit OS requests download/kodoinstaller/global/WINDOWS/3.2.1/x64msi.
                    var data = download.DownloadDataContent($"download/kodoinstaller/global/WINDOWS/{version}/{msiarch}msi");
                    if (data == null || data.Length == 0)
                    {
                        Log.Error("No data to download");
                        return false;
                    }

                    // File.Create overwrites any existing file at destinationPath.
                    using (FileStream fs = File.Create(destinationPath))
                    {
                        fs.Write(data, 0, data.Length);
                    }
                    Log.Information("Upgraded package downloaded from server");
                    var workingDirectory = new FileInfo(destinationPath).DirectoryName;
                    var args = "";
                    // Only a forced installation adds /quiet; otherwise msiexec runs /i with its
                    // normal interface.
                    if (!forceInstallation)
                    {
                         args = String.Format("/i {0}", "\"" + destinationPath + "\"");
                        Log.Error("Begin force Upgrade");
                
                    } else
                    {
                        args = String.Format("/i {0} /quiet ", "\"" + destinationPath + "\"");
                        Log.Error("Begin Upgrade");
                        
                    }
                    Process process = new Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            WorkingDirectory = workingDirectory,
                            FileName = "msiexec",
                            Arguments = args,
                        }
                    };
                    // Start does not wait for msiexec, so the next call records the version of the
                    // code still running, the pre-upgrade version that CheckLastVersion will
                    // compare against after the upgrade.
                    process.Start();
                    SaveCurrentVersionToFile();

                }


            }
            catch (Exception ex)
            {
                Log.Error(ex, "No data to download");
                SendLogs();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an UpdateDTO only when login succeeds and the server's eligible package version
        /// is higher than the installed one; missing settings or credentials, a failed login, no
        /// eligible package, an equal or lower version, or any exception all yield null.
        /// </summary>
        public UpdateDTO IsUpgradeRequired()
        {
            UpdateDTO update = new UpdateDTO("0.0.0.0", false);
            try
            {
                
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    var setting = configurationService.GetSettings();

                    if (setting == null)
                    {
                        return null;
                    }

                    if (string.IsNullOrEmpty(setting.ClientId) || string.IsNullOrEmpty(setting.ClientSecret))
                    {
                        return null;
                    }

                    var loginService = new LoginService(setting.KodoServer, setting.ClientId, setting.ClientSecret);

                    // This request is not passed to Login; it is only read for its AppVersion as
                    // the installed version.
                    LoginRequest authInformation = new LoginRequest()
                    {
                        ClientId = setting.ClientId,
                        ClientSecret = setting.ClientSecret

                    };
                    
                    var loginResponse = loginService.Login();

                    if (loginResponse == null || loginResponse.ErrorCode != KodoErrorCodes.OK || loginResponse.Content == null)
                    {
                        return null;
                    }
                    if (loginResponse.Content.DeploymentPkgEligible != null && IsInstalledVersionLowerThanEligable(authInformation.AppVersion, loginResponse.Content.DeploymentPkgEligible.Version))
                    {
                        
                        var newestVersion = loginResponse.Content.DeploymentPkgEligible.Version;
                        
                        Log.Information("Your current version " + authInformation.AppVersion +  ". Upgraded required to version " + newestVersion);
                        SendLogs();
                        update.Version = newestVersion;
                        // ForceInstallation later decides in DownloadPackage whether msiexec runs
                        // with /quiet.
                        update.ForceInstallation = loginResponse.Content.ExcludePolicy.ForceAutomaticClientUpdate;
                        return update;
                    }

                    return null;
                }

               

            }
            catch (Exception ex)
            {
               
                Log.Error(ex, "Error on checking upgrade is required.");
                SendLogs();
                return null;
            }


        }

        public void SaveCurrentVersionToFile()
        {

            try
            {
                var version = ApplicationConfigurationManager.ProductVersion;

                // FileMode.Create truncates an existing version.txt, so the file holds only the
                // latest version line.
                using (FileStream fs = new FileStream(ApplicationConfigurationManager.InstallDir + "\\version.txt", FileMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        writer.WriteLine(version);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex,"SaveCurrentVersionToFile: ");
            }
        }


        /// <summary>
        /// Compares dot-separated numeric parts left to right and returns at the first difference.
        /// If one string runs out first, the shorter one counts as lower: 1.2 against 1.2.1 or
        /// 1.2.0 gives true, 1.2.0 against 1.2 gives false, 1.3 against 1.2.5 gives false at the
        /// second part, and equal strings give false. A non-numeric part makes int.Parse throw.
        /// </summary>
        protected bool IsInstalledVersionLowerThanEligable(string installedVersion, string eligibleVersion)
        {
            var installedVersions = installedVersion.Split('.');
            var eligibleVersions = eligibleVersion.Split('.');
            var anyVersionLenght = installedVersions.Length > eligibleVersions.Length ? installedVersions.Length : eligibleVersions.Length;

            for (int i = 0; i < anyVersionLenght; i++)
            {
                if (installedVersions.Length > i && eligibleVersions.Length > i)
                {
                    //compare version numbers
                    if (int.Parse(installedVersions[i]) > int.Parse(eligibleVersions[i]))
                    {
                        //not a newer version
                        return false;
                    }
                    else if (int.Parse(installedVersions[i]) < int.Parse(eligibleVersions[i]))
                    {
                        //we found newer version
                        return true;
                    }
                }
                else
                {
                    if (installedVersions.Length > eligibleVersions.Length)
                    {
                        return false;
                    }
                    return true;
                }

            }
            return false;
        }
    }

}
