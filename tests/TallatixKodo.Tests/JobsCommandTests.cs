/*
 * Exercises the running service's local API jobs for updates, log sending, window commands and
 * service stop, through a proxy connected the way the desktop client connects. Each test that
 * talks to the server first calls UseServer to save the server address and device credentials into
 * the shared Settings, and restores the old values in a finally block so later tests in the
 * LocalDatabase collection see the settings they had. The tests change process-wide state (PATH,
 * environment variables, the app log, the version file, whether the service runs), and each puts
 * it back before returning. WaitFor polls a condition, and Next drains notifications, so that
 * asynchronous results can be awaited without fixed sleeps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Jobs 17 to 19 through the local API of the started service: updates, logs sent, window and service commands.
    /// </summary>
    [Collection("LocalDatabase")]
    public class JobsCommandTests : GlobalService
    {
        public JobsCommandTests(LocalDatabaseFixture fixture)
        {
        }

        private static string NewDir()
        {
            // A GUID in "N" form keeps each call's directory distinct, so the download targets and
            // msiexec log of different tests never collide.
            var dir = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Saves the stand-in's address and the seeded device's credentials (no user known yet) as the settings the
        /// service reads; the returned action puts the former values back.
        /// </summary>
        private static Action UseServer()
        {
            ServiceFixture.EnsureStarted();
            // The old values are copied into a tuple before Save runs, because Save writes onto
            // the same Settings object; reading them afterwards would give the new values.
            var old = (Settings.KodoServer, Settings.ClientId, Settings.ClientSecret, Settings.UserGuid);
            Save(KodoServerFixture.Address, KodoServerFixture.DeviceClientId, KodoServerFixture.DeviceClientSecret, null);
            // The returned closure is meant for a finally block, so the shared settings go back
            // even when an assertion fails.
            return () => Save(old.KodoServer, old.ClientId, old.ClientSecret, old.UserGuid);
        }

        private static void Save(string server, string clientId, string clientSecret, string userGuid)
        {
            // The settings lock is taken while fields are set and saved, so code that also holds
            // this lock never sees a half-updated Settings. The saved result then replaces the
            // shared instance.
            lock (GetSettingsLocker())
            using (var unitOfWork = new UnitOfWork())
            {
                Settings.KodoServer = server;
                Settings.ClientId = clientId;
                Settings.ClientSecret = clientSecret;
                Settings.UserGuid = userGuid;
                Settings = new ConfigurationService(unitOfWork).SaveSettings(Settings);
            }
        }

        /// <summary>Reads notifications as the client does until one of the type comes; null when none comes.</summary>
        private static Notification Next(ApiProxyService proxy, NotificationType type)
        {
            Notification notification;
            // Any notification of another type is read and dropped. The loop ends on the first
            // match, or on null when the proxy has nothing more to give.
            while ((notification = proxy.GetNotification()) != null && notification.NotificationType != type)
            {
            }
            return notification;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls at most 60 times, 250 ms apart, so it waits for about 15 seconds at most. It
            // returns silently on timeout, and the assertion that follows is what fails.
            for (var i = 0; i < 60 && !condition(); i++)
                Thread.Sleep(250);
        }

        private static void Restart()
        {
            // Stopping before starting makes EnsureStarted bring up a fresh service, which runs
            // its startup checks again.
            ServiceFixture.Stop();
            ServiceFixture.EnsureStarted();
        }

        [Fact]
        public void Updates_NoneOfferedBehindTheRefusedLicence_PackageDownloadedAndInstalled_UpdateReportedAtNextStart()
        {
            var dir = NewDir();
            // The package sits where the server serves version 9.9.9 for this OS bitness. The same
            // bytes are compared after the download to prove that it was copied unchanged.
            var package = Path.Combine(KodoServerFixture.DataDir, "packages", "WINDOWS", "9.9.9", (Environment.Is64BitOperatingSystem ? "x64" : "x86") + ".msi");
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            File.WriteAllBytes(package, new byte[] { 0xD0, 0xCF, 1, 2, 3 });
            var versionFile = Path.Combine(ApplicationConfigurationManager.InstallDir, "version.txt");
            var msiLog = Path.Combine(dir, "msiexec.log");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stub directory is put ahead of the existing PATH so that its msiexec is found
            // first. The test then expects that msiexec to record its arguments in the file named
            // by MSIEXEC_LOG.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(KodoServerFixture.Root, "stubs", "Msiexec") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", msiLog);
            var restore = UseServer();
            try
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // Null means no update is offered, since the server refuses the licence.
                    Assert.Null(proxy.IsUpdateRequired());

                    var msi = Path.Combine(dir, "kodo.msi");
                    // The last argument asks for the install too. The next assertions check that
                    // the version file was written and the installer was started.
                    Assert.True(proxy.DownloadPackage("9.9.9", msi, true));
                    Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(msi));
                    // Before installing, the current product version is written to the first line
                    // of version.txt. At the next start, this tells the service what version ran
                    // before.
                    Assert.Equal(ApplicationConfigurationManager.ProductVersion, File.ReadAllLines(versionFile)[0]);
                    // The installer starts asynchronously, so the test waits for its log before
                    // reading it.
                    WaitFor(() => File.Exists(msiLog));
                    Assert.Equal($"/i {msi} /quiet", File.ReadAllText(msiLog).Trim());
                }

                // The new version starts where the former one left its version.
                File.WriteAllText(versionFile, "1.0.0.0");
                Restart();
                using (var proxy = ServiceFixture.Connect())
                {
                    // The restarted service reads the version file left behind and reports a
                    // successful update as a notification.
                    Assert.NotNull(Next(proxy, NotificationType.ClientUpdateSuccesfull));
                    proxy.ConfirmActualization();
                    // Confirming the update removes the version file, so the same report is not
                    // raised again at the next start.
                    Assert.False(File.Exists(versionFile));
                }
            }
            finally
            {
                // PATH and MSIEXEC_LOG are put back first, so later tests do not reach the stub
                // installer.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("MSIEXEC_LOG", null);
                // File.Delete does not throw when the file is already gone, as it is after a
                // passing run.
                File.Delete(versionFile);
                restore();
            }
        }

        [Fact]
        public void LogsSentFromAnErrorPath_HoldOnlyTheLinesAfterTheLastSend()
        {
            var appLog = Path.Combine(ApplicationConfigurationManager.AppData, "app.log");
            var storedLogs = Path.Combine(KodoServerFixture.DataDir, "logs");
            // Lines get the app log's timestamp layout to the millisecond. The sender can then
            // tell, by time, which lines came after its last send.
            Func<string, string> line = text => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " [ERR] " + text + Environment.NewLine;
            // Gathers the text of every stored log file on the server that contains the marker. An
            // empty array means nothing has been stored yet.
            Func<string, string[]> sentWith = text => Directory.Exists(storedLogs)
                ? Directory.GetFiles(storedLogs, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).Where(t => t.Contains(text)).ToArray()
                : new string[0];
            var first = "first-" + Guid.NewGuid().ToString("N");
            var second = "second-" + Guid.NewGuid().ToString("N");
            var restore = UseServer();
            try
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // A package the server does not have: the download fails and its error path sends the logs.
                    File.AppendAllText(appLog, line(first));
                    Assert.False(proxy.DownloadPackage("0.0.404", Path.Combine(NewDir(), "kodo.msi"), false));
                    // Assert.Single checks that exactly one stored log holds the first marker. The
                    // "[APP]" check shows the app log was part of the upload.
                    Assert.Contains("[APP]", Assert.Single(sentWith(first)));

                    // The 20 ms pause puts the second line's timestamp after the first send, at
                    // millisecond resolution. Otherwise the two could share a time and the cut-off
                    // would be ambiguous.
                    Thread.Sleep(20);
                    File.AppendAllText(appLog, line(second));
                    Assert.False(proxy.DownloadPackage("0.0.404", Path.Combine(NewDir(), "kodo.msi"), false));
                    // The second upload must hold the new line but not the first one, which was
                    // already sent.
                    Assert.DoesNotContain(first, Assert.Single(sentWith(second)));
                }
            }
            finally
            {
                restore();
            }
        }

        [Fact]
        public void LogsSentWhileTheAppWritesNewLines_LeaveNoneOfThemUnsent()
        {
            var appLog = Path.Combine(ApplicationConfigurationManager.AppData, "app.log");
            var storedLogs = Path.Combine(KodoServerFixture.DataDir, "logs");
            var text = "during-" + Guid.NewGuid().ToString("N");
            // Counts the lines written. After the writer stops, it equals the number written, and
            // the lines are numbered 0 to written-1.
            var written = 0;
            var restore = UseServer();
            try
            {
                using (var proxy = ServiceFixture.Connect())
                using (var stop = new CancellationTokenSource())
                {
                    var app = Task.Run(() =>
                    {
                        // The counter grows only after a line is appended, so every number below
                        // it stands for a line that was written.
                        for (; !stop.IsCancellationRequested; written++)
                        {
                            // A dot follows each number so that a search for "-1." does not also
                            // match "-10." or "-12.".
                            File.AppendAllText(appLog, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " [ERR] " + text + "-" + written + "." + Environment.NewLine);
                            Thread.Sleep(1);
                        }
                    });
                    // The writer gets a head start, so the first send happens while lines are
                    // still being appended.
                    Thread.Sleep(100);
                    Assert.False(proxy.DownloadPackage("0.0.404", Path.Combine(NewDir(), "kodo.msi"), false));
                    stop.Cancel();
                    app.Wait();
                    // The second send must carry every line the first one missed, including lines
                    // written while the first send was running.
                    Assert.False(proxy.DownloadPackage("0.0.404", Path.Combine(NewDir(), "kodo.msi"), false));
                }

                var sent = string.Concat(Directory.GetFiles(storedLogs, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.All(Enumerable.Range(0, written), i => Assert.Contains(text + "-" + i + ".", sent));
            }
            finally
            {
                restore();
            }
        }

        [Fact]
        public void WindowCommandsReachTheClient_AndStopServiceStopsTheService()
        {
            // The proxy is made outside the using pattern, because the service is stopped under it
            // and disposal must happen in finally before the restart.
            var proxy = ServiceFixture.Connect();
            try
            {
                proxy.ShowWindow();
                Assert.NotNull(Next(proxy, NotificationType.ShowWindow));
                proxy.ShowRestoreView("/home/anna/Documents");
                // The path sent with ShowRestoreView comes back in a RestoreFolderNotification.
                // IsType also checks that the notification is of that subclass.
                Assert.Equal("/home/anna/Documents", Assert.IsType<RestoreFolderNotification>(Next(proxy, NotificationType.RestoreFolder)).Path);
                // No window runs here: nothing to end.
                proxy.TerminateWindow();
                // A follow-up call that still succeeds shows TerminateWindow did not break the
                // connection.
                Assert.NotNull(proxy.GetConfiguration());

                // The service stops inside the call and its host goes with it, so the call gets no answer.
                Task.Run(() => { try { proxy.StopService(); } catch (Exception) { } });
                // Both waits give the service up to about 15 seconds to stop and to release its
                // endpoint before the assertion below.
                WaitFor(() => !IsRunning);
                // The condition is met once a new connection fails. A connection that still
                // succeeds means the host is still listening.
                WaitFor(() => { try { using (var probe = new ApiProxyService()) probe.Connect(); return false; } catch (Exception) { return true; } });
                using (var probe = new ApiProxyService())
                    Assert.ThrowsAny<Exception>(() => { probe.Connect(); probe.GetConfiguration(); });
            }
            finally
            {
                proxy.Dispose();
                // Restart leaves the service running for the tests that follow, even when this
                // test failed part way.
                Restart();
            }
            using (var again = ServiceFixture.Connect())
                Assert.NotNull(again.GetConfiguration());
        }
    }
}
