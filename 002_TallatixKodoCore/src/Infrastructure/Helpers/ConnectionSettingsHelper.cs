/*
 * Holds the storage server address, ports and certificate timestamp from a login or deployment
 * confirmation response, and compares them with the stored Settings. It also installs the server's
 * SSL certificate into a local key database. AddSSLCertToDB downloads the certificate through
 * PolicyService to a temporary file, extends PATH and checks the storage library. It then drives
 * gsk8capicmd through a hidden cmd.exe by writing to its standard input. A second console lists
 * the database so the method can confirm the certificate label is present. The two Is...NeedUpdate
 * methods decide which kind of settings change the response calls for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class ConnectionSettingsHelper
    {
        /// <summary>
        /// The stored connection settings that the response values are compared with. They also
        /// supply the server name used in the certificate label and the credentials passed to
        /// PolicyService.
        /// </summary>
        private Settings _settings;
        private long? TsmPort;
        private string TSMServer;
        private long? TsmSslCertTs;
        private long? TsmSslPort;

        /// <summary>
        /// Both constructors copy the same four values; only the name of the address property
        /// differs between the two response types.
        /// </summary>
        public ConnectionSettingsHelper(Settings settings, LoginResponse loginResponse)
        {
            _settings = settings;
            TsmPort = loginResponse.TsmPort;
            TsmSslPort = loginResponse.TsmSslPort;
            TsmSslCertTs = loginResponse.TsmSslCertTs;
            TSMServer = loginResponse.TsmAddress;
        }

        public ConnectionSettingsHelper(Settings settings, DeploymentConfirmationResponse deploymentConfirmationResponse)
        {
            _settings = settings;
            TsmPort = deploymentConfirmationResponse.TsmPort;
            TsmSslPort = deploymentConfirmationResponse.TsmSslPort;
            TsmSslCertTs = deploymentConfirmationResponse.TsmSslCertTs;
            TSMServer = deploymentConfirmationResponse.TsmServerAddress;
        }

        /// <summary>
        /// Returns false when the download yields no stream or no file. It throws, after logging
        /// and sending logs, when the library check fails, a console step fails or the listing
        /// lacks the label. Otherwise it returns true.
        /// </summary>
        public bool AddSSLCertToDB()
        {
            LogService logService = new LogService();
            try
            {
                // The key database lives in DsmCertDir when that directory exists, otherwise in
                // AppData. The downloaded certificate always goes to AppData and is passed by its
                // full quoted path, so the tool finds it whatever the console's working directory
                // is.
                var kodoDir = ApplicationConfigurationManager.AppData;
                if (Directory.Exists(ApplicationConfigurationManager.DsmCertDir))
                {
                    kodoDir = ApplicationConfigurationManager.DsmCertDir;
                }

                var pathFileToAdd = Path.Combine(ApplicationConfigurationManager.AppData, "cert.arm");
                
                // The label is built from the stored server name with cmd metacharacters removed,
                // then wrapped in quotes for the command line. The unquoted form is what the
                // listing is later searched for. Example: server srv01 gives the label TSM server
                // srv01 self - signed key.
                var certLabel = $"TSM server {SanitizeForCommand(_settings.Server)} self - signed key";
                var certLabelargs = $"\"{certLabel}\"";
                PolicyService policyService = new PolicyService(_settings.KodoServer, _settings.ClientId, _settings.ClientSecret);
                var certStream = policyService.GetCert();

                if (certStream != null)
                {
                    // FileMode.Create overwrites any cert.arm left over from an earlier run.
                    using (var file = new FileStream(pathFileToAdd, FileMode.Create))
                    {
                        certStream.CopyTo(file);
                    }
                }
                else
                {
                    return false;
                }
               
                    

                if (!File.Exists(pathFileToAdd))
                {
                    Log.Error("AddSSLCertToDB - Certificate downloading failed, {path}", pathFileToAdd);
                    logService.SendLogs();
                    return false;
                }

                // Adds the gsk8 bin and lib folders to this process's PATH, and to the machine's,
                // before the library check and the console runs.
                SetEnvVariable();

                var libResult = ApplicationService.CheckTSMLibrary();
                if (!libResult)
                {
                    throw new Exception("Missing TSM library");
                }
               
                // The console runs in kodoDir, so the relative name dsmcert.kdb in each command
                // refers to the database there.
                var process = GetConsole(kodoDir);
                process.Start();
                // Disposing the writer closes the console's standard input. cmd.exe then runs the
                // queued lines and exits at end of input, which is what lets WaitForExit return.
                using (var sw = process.StandardInput)
                {
                    if (sw.BaseStream.CanWrite)
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            // Sets PATH only inside this console session, so gsk8capicmd_64 and
                            // its 64-bit libraries resolve.
                            sw.WriteLine(
                                "PATH=C:\\Program Files\\Common Files\\Tivoli\\TSM\\api64\\gsk8\\bin\\;C:\\Program Files\\Common Files\\Tivoli\\TSM\\api64\\gsk8\\lib64;%PATH%");
                            // When there is no key database yet, leftover .crl, .rdb and .sth
                            // files are removed first. A new database is then created with a stash
                            // file, which the later add reads through -stashed.
                            if (!File.Exists(Path.Combine(kodoDir, "dsmcert.kdb")))
                            {
                                var dsmcertcrl = Path.Combine(kodoDir, "dsmcert.crl");
                                if (File.Exists(dsmcertcrl))
                                {
                                    File.Delete(dsmcertcrl);
                                }
                                var dsmcertrdb = Path.Combine(kodoDir, "dsmcert.rdb");
                                if (File.Exists(dsmcertrdb))
                                {
                                    File.Delete(dsmcertrdb);
                                }
                                var dsmcertsth = Path.Combine(kodoDir, "dsmcert.sth");
                                if (File.Exists(dsmcertsth))
                                {
                                    File.Delete(dsmcertsth);
                                }
                                sw.WriteLine(@"gsk8capicmd_64 -keydb -create -populate -db dsmcert.kdb -pw KEYDB_PASSWORD -stash");
                            }
                            else
                            {
                                // When a database already exists, any certificate under the same
                                // label is deleted first. The add that follows then installs the
                                // freshly downloaded certificate under that label.
                                var cert_delete_command = $"gsk8capicmd_64 -cert -delete -db dsmcert.kdb -label {certLabelargs} -pw KEYDB_PASSWORD";
                                sw.WriteLine(cert_delete_command);
                            }
                            var cert_add_command = $"gsk8capicmd_64 -cert -add -db dsmcert.kdb -stashed -label {certLabelargs}  -format ascii -file \"{pathFileToAdd}\"";
                            sw.WriteLine(cert_add_command);
                        }
                        else
                        {
                            // Same sequence as the 64-bit branch, but with the tool name
                            // gsk8capicmd and the Kodoapi library folders.
                            sw.WriteLine(
                                @"PATH=C:\Program Files\Common Files\Tivoli\TSM\Kodoapi\gsk8\bin\;C:\Program Files\Common Files\Tivoli\TSM\Kodoapi\gsk8\lib;%PATH%");
                            if (!File.Exists(Path.Combine(kodoDir, "dsmcert.kdb")))
                            {
                                var dsmcertcrl = Path.Combine(kodoDir, "dsmcert.crl");
                                if (File.Exists(dsmcertcrl))
                                {
                                    File.Delete(dsmcertcrl);
                                }
                                var dsmcertrdb = Path.Combine(kodoDir, "dsmcert.rdb");
                                if (File.Exists(dsmcertrdb))
                                {
                                    File.Delete(dsmcertrdb);
                                }
                                var dsmcertsth = Path.Combine(kodoDir, "dsmcert.sth");
                                if (File.Exists(dsmcertsth))
                                {
                                    File.Delete(dsmcertsth);
                                }

                                sw.WriteLine(@"gsk8capicmd -keydb -create -populate -db dsmcert.kdb -pw KEYDB_PASSWORD -stash");
                            }
                            else
                            {
                                var cert_delete_command = $"gsk8capicmd -cert -delete -db dsmcert.kdb -label {certLabelargs} -pw KEYDB_PASSWORD";
                                sw.WriteLine(cert_delete_command);
                            }
                            var cert_add_command = $"gsk8capicmd -cert -add -db dsmcert.kdb -stashed -label {certLabelargs}  -format ascii -file \"{pathFileToAdd}\"";
                            sw.WriteLine(cert_add_command);
                        }
                    }
                }

                process.WaitForExit();


                // The temporary certificate file is removed once the console has exited, whatever
                // the commands' outcome.
                if (File.Exists(pathFileToAdd))
                {
                    File.Delete(pathFileToAdd);
                }

                // A fresh console lists the database. Its input is closed before its output is
                // read, so ReadToEnd returns once cmd.exe has run the list command and exited.
                var listProcess = GetConsole(kodoDir);
                listProcess.Start();
                using (var sw = listProcess.StandardInput)
                {
                    if (sw.BaseStream.CanWrite)
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            var certCommand = $"gsk8capicmd_64 -cert -list -db dsmcert.kdb -pw KEYDB_PASSWORD";
                            sw.WriteLine(certCommand);
                        }
                        else
                        {
                            var certCommand = $"gsk8capicmd -cert -list -db dsmcert.kdb -pw KEYDB_PASSWORD";
                            sw.WriteLine(certCommand);
                        }
                    }
                }

                using (var sr = listProcess.StandardOutput)
                {
                    if (sr.BaseStream.CanRead)
                    {
                        var result = sr.ReadToEnd();
                        // The label must appear in the listing. If it is missing, an exception is
                        // raised so the catch below logs it, sends logs and rethrows.
                        if (!result.Contains(certLabel))
                        {
                            throw new Exception("SSL Certificate no found in database.");
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Every failure inside the try is logged, the logs are sent and the exception is
                // rethrown to the caller; only the two early false returns avoid this path.
                Log.Error(ex, "AddSSLCertToDB error");
                logService.SendLogs();
                throw;
            }

            return true;
        }

        /// <summary>
        /// when there is condition to update only port or only address
        /// </summary>

        public bool IsNoSSLAdressNeedUpdate()
        {
            // True only when three things hold: no SSL change applies, either a plain port was
            // given that differs from the stored one or the address differs, and the SSL port or
            // certificate timestamp is missing. Example: TsmPort 1500, stored Port 1600 and
            // TsmSslPort null gives true. With both SSL values present the result is false.
            if (!IsSSLAdressNeedUpdate())
            {
                if (((TsmPort.HasValue && TsmPort != _settings.Port) || TSMServer != _settings.Server) && (!TsmSslPort.HasValue || !TsmSslCertTs.HasValue))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// when there is condition to update ONLY SSL related stuff
        /// </summary>
        public bool IsSSLAdressNeedUpdate()
        {
            // Needs both the SSL port and the certificate timestamp. Then any difference in the
            // SSL port (compared with the stored Port), the timestamp or the address means an
            // update. Example: SSL port 1543, stored Port 1543, same timestamp and same address
            // gives false; a different timestamp gives true.
            if (TsmSslPort.HasValue && TsmSslCertTs.HasValue)
            {
                if (TsmSslPort == _settings.Port && TsmSslCertTs == _settings.TsmSslCertTs && TSMServer == _settings.Server)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the characters " % &amp; | &lt; &gt; ^ that cmd.exe treats specially, so the
        /// value stays inside the quoted label. Null or empty input is returned unchanged. Example:
        /// a&amp;b|c becomes abc.
        /// </summary>
        private static string SanitizeForCommand(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return new string(value.Where(ch => "\"%&|<>^".IndexOf(ch) < 0).ToArray());
        }

        /// <summary>
        /// Builds the console but does not start it. UseShellExecute must be false for the standard
        /// streams to be redirected, and the window is hidden.
        /// </summary>
        private Process GetConsole(string WorkingDir)
        {
            return new Process
            {
                StartInfo =
                {
                    WorkingDirectory = WorkingDir,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }
            };
        }

        /// <summary>
        /// Appends the gsk8 bin and lib folders to PATH when the process PATH lacks them. Errors
        /// are logged and swallowed, so callers carry on.
        /// </summary>
        public static void SetEnvVariable()
        {
            try
            {
                string newenvpath;
                string newenvpathlib;
                if (Environment.Is64BitOperatingSystem)
                {
                    newenvpath = @"C:\Program Files\Common Files\Tivoli\TSM\api64\gsk8\bin\";
                    newenvpathlib = @"C:\Program Files\Common Files\Tivoli\TSM\api64\gsk8\lib64";
                }
                else
                {
                    newenvpath = @"C:\Program Files\Common Files\Tivoli\TSM\Kodoapi\gsk8\bin\";
                    newenvpathlib = @"C:\Program Files\Common Files\Tivoli\TSM\Kodoapi\gsk8\lib";
                }

                var envpath = Environment.GetEnvironmentVariable("PATH");
                // The machine level gets its own PATH extended, not the process PATH that merges in the user's.
                var machinePath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
                // The check looks only at the process PATH; the machine PATH is appended to
                // whenever the process PATH lacks the folder. The machine value is set first, so
                // if that throws, the process PATH stays unchanged for that folder.
                if (!envpath.Contains(newenvpath))
                {
                    envpath = envpath + ";" + newenvpath;
                    machinePath = machinePath + ";" + newenvpath;
                    Environment.SetEnvironmentVariable("PATH", machinePath, EnvironmentVariableTarget.Machine);
                    Environment.SetEnvironmentVariable("PATH", envpath, EnvironmentVariableTarget.Process);
                }

                if (!envpath.Contains(newenvpathlib))
                {
                    envpath = envpath + ";" + newenvpathlib;
                    machinePath = machinePath + ";" + newenvpathlib;
                    Environment.SetEnvironmentVariable("PATH", machinePath, EnvironmentVariableTarget.Machine);
                    Environment.SetEnvironmentVariable("PATH", envpath, EnvironmentVariableTarget.Process);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set path to TSM APi");
            }
        }
    }
}
