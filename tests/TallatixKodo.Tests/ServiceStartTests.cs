/*
 * Starts the service in two ways and checks that it answers and then stops. The first test starts
 * it inside the test process through ServiceFixture, calls the local API, makes the change tracker
 * start its worker thread, and checks that the stop ends that thread and closes the API. The
 * second copies the built program to a temp folder where the database file cannot be created, runs
 * it under mono-service, waits for the local API to open, and ends it with SIGTERM. Both are in
 * the LocalDatabase collection, so xUnit does not run them in parallel with other tests of that
 * collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Api;
using Xunit;

namespace TallatixKodo.Tests
{
    [Collection("LocalDatabase")]
    public class ServiceStartTests : GlobalService
    {
        [Fact]
        public void StartedServiceAnswersOverTheLocalApiAndStopsCleanly()
        {
            ServiceFixture.EnsureStarted();
            Assert.True(File.Exists(ApplicationConfigurationManager.DatabasePath));
            using (var proxy = new ApiProxyService())
            {
                proxy.Connect();
                Assert.NotNull(proxy.GetConfiguration());
            }

            // With a valid licence the change tracker's worker waits for changes; the stop ends it, so the process can end.
            var settings = Settings;
            // The real licence and credentials are saved first and put back right after
            // ConfigurationChanged, so only that one call sees the valid values.
            var (licence, id, secret) = (settings.ValidLicence, settings.ClientId, settings.ClientSecret);
            (settings.ValidLicence, settings.ClientId, settings.ClientSecret) = (true, "c", "s");
            // Reads private fields by reflection; if _changeTracker or _thread is renamed,
            // GetField returns null and the test fails with a NullReferenceException.
            var tracker = typeof(ApplicationService).GetField("_changeTracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ApplicationService.Instance);
            ((FileSystemChangeTrackerService)tracker).ConfigurationChanged();
            (settings.ValidLicence, settings.ClientId, settings.ClientSecret) = (licence, id, secret);
            var worker = (Thread)typeof(FileSystemChangeTrackerService).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tracker);
            Assert.True(worker.IsAlive);

            ServiceFixture.Stop();
            // Waits up to 10 seconds; false means the stop left the worker running.
            Assert.True(worker.Join(10000));
            using (var proxy = new ApiProxyService())
                Assert.ThrowsAny<Exception>(() => { proxy.Connect(); proxy.GetConfiguration(); });
        }

        /// <summary>
        /// The built program under mono-service, with a data folder that cannot be made: the start logs the error and
        /// the local API opens all the same; SIGTERM stops it.
        /// </summary>
        [Fact]
        public void ProgramWhoseDatabaseCannotBeCreatedStillOpensTheLocalApi()
        {
            // The service's binaries sit beside the test assembly. Every file except the test and
            // xunit ones is copied, so the program runs from its own folder.
            var bin = Path.GetDirectoryName(typeof(Tallatix.Kodo.Service.Service).Assembly.Location);
            var dir = Path.Combine(Path.GetTempPath(), "kodo-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(bin).Where(f => !Path.GetFileName(f).Contains("Tests") && !Path.GetFileName(f).Contains("xunit")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // A folder where the database file should be.
            Directory.CreateDirectory(Path.Combine(dir, "data", "Kodo.sdf"));
            var log = Path.Combine(dir, "start.log");
            var root = KodoServerFixture.Root;
            // The config is the service project's App.config with AppData pointed at the temp data
            // folder and the 8731 endpoint moved to 8751, the port the loop below polls.
            File.WriteAllText(Path.Combine(dir, "TallatixKodoService.exe.config"), File.ReadAllText(Path.Combine(root, "001_TallatixKodoService", "App.config"))
                .Replace("<appSettings>", $"<appSettings><add key=\"AppData\" value=\"{dir}/data\" />")
                .Replace("127.0.0.1:8731", "127.0.0.1:8751"));

            // --no-daemon keeps mono-service in the foreground, so this Process object is the
            // running service; -l puts its lock file in the temp folder. MONO_IOMAP=all lets Mono
            // ignore case and separator differences in paths.
            var info = new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/lock TallatixKodoService.exe") { WorkingDirectory = dir, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                try
                {
                    var open = false;
                    // Tries a TCP connect every 500 ms, up to 60 times, about 30 seconds in all.
                    for (int i = 0; i < 60 && !open; i++)
                    {
                        Thread.Sleep(500);
                        try { using (new TcpClient("127.0.0.1", 8751)) open = true; } catch (SocketException) { }
                    }
                    Assert.True(open);
                    Assert.Contains("Error on starting service", File.ReadAllText(Path.Combine(dir, "data", "service.log")));
                }
                finally
                {
                    // Sends SIGTERM through kill even when the asserts above fail, then allows up
                    // to 30 seconds for the process to exit.
                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(30000));
                }
            }
        }
    }
}
