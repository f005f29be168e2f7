using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.VolumeShadow;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Tsm;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// The storage-manager jobs of the started service against the stand-ins: backup through the TSM queue, mail
    /// backup, event synchronization, and browse and restore through the local API.
    /// </summary>
    [Collection("LocalDatabase")]
    public class JobsStorageTests : GlobalService, IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jobs-storage-" + Guid.NewGuid().ToString("N"));

        private readonly Settings _saved;

        private Process _server;

        public JobsStorageTests(LocalDatabaseFixture fixture)
        {
            // Started afresh: a minute after the start the policy synchronization signs in, and the stand-in's refusal
            // takes back the licence that a test sets.
            ServiceFixture.Stop();
            ServiceFixture.EnsureStarted();
            _saved = Settings;
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("TSMAPI_STORAGE", Path.Combine(_dir, "storage"));
            TsmSessionProvider.Instance.CloseALLSession();
            Settings = new Settings { KodoServer = KodoServerFixture.Address, ClientId = "c", ClientSecret = "s", Server = "127.0.0.1", NodeName = "NODE", SecurePassword = Encryption.ToSecureString("secret"), TempDirectory = Path.Combine(_dir, "temp") };
        }

        public void Dispose()
        {
            Settings.ValidLicence = false;
            ServiceFixture.Stop();
            if (_server != null && !_server.HasExited)
                _server.Kill();
            TsmSessionProvider.Instance.CloseALLSession();
            Settings = _saved;
            Directory.Delete(_dir, true);
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(500);
            return condition();
        }

        private static bool IsRecorded(string path)
        {
            var change = new FileSystemChangeDto(path, ChangeType.Changed);
            using (var unitOfWork = new UnitOfWork())
                return new BackupRepository(unitOfWork).Get(change.Hl, change.Ll) != null;
        }

        private static long LastBackupTime()
        {
            var state = JObject.Parse(File.ReadAllText(Path.Combine(KodoServerFixture.DataDir, "state.json")));
            return state["devices"].Max(d => (long?)d["lastBackupTime"] ?? 0);
        }

        /// <summary>
        /// Settings for the started service's storage-manager queue, which sends while the storage server's port
        /// answers, with the given folders included.
        /// </summary>
        private void StartTsmBackup(params string[] included)
        {
            Settings.Port = KodoServerFixture.TsmPort;
            Settings.UseVpn = true;
            Settings.ValidLicence = true;
            Settings.IncludesExcludes = included.Select(p => new IncludeExclude(p, IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*") })).ToList();
            // As a finished full scan leaves it.
            Settings.Sync(true);
            // An earlier failed ping leaves the storage server marked unavailable until a reconnect a minute later.
            IsTSMServerAvailable = true;
            // No backup is confirmed while a file refused by a full temp folder is missed; freed temp space hands
            // such files back to the tracker.
            TempDirHelper.SetMaxTempSize(long.MaxValue);
            TempDirHelper.AfterDeleteFileToTemp(Path.Combine(_dir, "freed"), 0);
            TempDirHelper.SetMaxTempSize(0);
        }

        /// <summary>
        /// The started service with the storage manager's queue: the change tracker hands a new file to the queue,
        /// which sends it to the storage manager, records it and confirms the backup to the server; a removed file
        /// is deleted there and its record dropped.
        /// </summary>
        [Fact]
        public void TsmPath_StartedServiceBacksUpANewFile_ConfirmsIt_AndDeletesARemovedOne()
        {
            var watched = Path.Combine(_dir, "watched");
            var folder = Path.Combine(watched, "folder");
            var file = Path.Combine(folder, "tsm.txt");
            Directory.CreateDirectory(folder);
            StartTsmBackup(watched, folder);
            var confirmedBefore = LastBackupTime();
            using (var proxy = ServiceFixture.Connect())
            {
                proxy.UnPausingSending();
                File.WriteAllText(file, "hello");

                Assert.True(WaitFor(() => IsRecorded(file)));
                Assert.Contains(new TsmListService().GetAllFilesFromRemoteStorage(true), o => o.FullName == file);
                Assert.True(WaitFor(() => LastBackupTime() > confirmedBefore));

                // A removed folder: its recorded files that are gone are deleted.
                Directory.Delete(folder, true);
                Assert.True(WaitFor(() => !IsRecorded(file)));
                Assert.DoesNotContain(new TsmListService().GetAllFilesFromRemoteStorage(true), o => o.FullName == file);
            }
        }

        /// <summary>
        /// Mail backup. GetEmailFiles walks every fixed drive: under Mono that is "/" alone, walked depth first through
        /// directory links as well, so the walk (and the daily run that waits for all of it) does not end here. It reads
        /// the drive's root folder first, so a mail file there is found at once; its change, made from the shadow-copy
        /// stand-in as the daily run makes it, goes through the started service's wiring into the storage manager.
        /// </summary>
        [Fact]
        public void MailBackup_FindsAMailFile_AndSendsItsShadowCopyToTheStorageManager()
        {
            var mail = Path.Combine(Path.GetPathRoot(_dir), "kodo-" + Guid.NewGuid().ToString("N") + ".pst");
            File.WriteAllText(mail, "mail");
            try
            {
                StartTsmBackup();
                using (var proxy = ServiceFixture.Connect())
                {
                    var setting = new BackupEmailSetting { ClientTypeId = 1, ClientType = proxy.GetEmailClientTypes().Single(c => c.Id == 1) };
                    Assert.Equal(mail, setting.GetEmailFiles().First());

                    proxy.UnPausingSending();
                    VolumeShadowService.Instance.InitializeBackup(new List<string> { Path.GetPathRoot(mail) });
                    var change = new VssFileSystemChangeDto(mail, VolumeShadowService.Instance.GetSnapshotPath(mail), setting.MgmtClass, Settings.TempDirectory, setting.CopyToTemp);
                    var mailSynchronization = typeof(ApplicationService).GetField("_emailSynchronization", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ApplicationService.Instance);
                    ((Action<FileSystemChangeDto>)typeof(EmailSynchronizationService).GetField("FileSystemChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mailSynchronization))(change);

                    Assert.True(WaitFor(() => IsRecorded(mail)));
                    Assert.Contains(new TsmListService().GetAllFilesFromRemoteStorage(true), o => o.FullName == mail);
                }
            }
            finally
            {
                File.Delete(mail);
            }
        }

        /// <summary>
        /// Mail backup moved to another time runs at that time only, and not at all once its mail client is set to
        /// none: each change of the settings ends the timer of the schedule it replaces.
        /// </summary>
        [Fact]
        public void MailBackup_MovedToAnotherTimeOrSwitchedOff_EndsTheEarlierSchedule()
        {
            Settings.ValidLicence = true;
            var timer = typeof(EmailSynchronizationService).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var mailSynchronization = new EmailSynchronizationService())
            {
                Settings.BackupEmailSetting = new BackupEmailSetting { ClientTypeId = 1, BackupTime = DateTime.Now.AddHours(12) };
                mailSynchronization.ConfigurationChanged();
                var first = (Timer)timer.GetValue(mailSynchronization);
                Settings.BackupEmailSetting = new BackupEmailSetting { ClientTypeId = 1, BackupTime = DateTime.Now.AddHours(13) };
                mailSynchronization.ConfigurationChanged();
                var second = (Timer)timer.GetValue(mailSynchronization);
                Settings.BackupEmailSetting = new BackupEmailSetting { ClientTypeId = 0 };
                mailSynchronization.ConfigurationChanged();

                Assert.Throws<ObjectDisposedException>(() => first.Change(Timeout.Infinite, Timeout.Infinite));
                Assert.Throws<ObjectDisposedException>(() => second.Change(Timeout.Infinite, Timeout.Infinite));
            }
        }

        /// <summary>
        /// A second server stand-in, started as KodoServerFixture starts the first, whose data holds the user and the
        /// given events; host:port.
        /// </summary>
        private string StartServerWithEvents(string events)
        {
            Assert.NotNull(KodoServerFixture.Address);
            var data = Path.Combine(_dir, "server");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "state.json"), $"{{\"users\":[{{\"guid\":\"{KodoServerFixture.UserGuid}\",\"email\":\"{KodoServerFixture.UserEmail}\"}}],\"events\":[{events}],\"settings\":{{\"tsmPort\":{KodoServerFixture.FreePort()}}}}}");
            var port = KodoServerFixture.FreePort();
            _server = KodoServerFixture.Launch(data, port);
            return "127.0.0.1:" + port;
        }

        /// <summary>
        /// The started service's event synchronization takes a server's SHARE event (an administrator's share
        /// assigned to the user) into the local global shares and tells the user through the notification history.
        /// Its timer ticks a minute after the settings become valid, no sooner than the policy synchronization's
        /// refused sign-in takes back the licence: the test shortens the timer's interval.
        /// </summary>
        [Fact]
        public void EventSynchronization_TurnsAnAssignedShareIntoANotification()
        {
            var share = Guid.NewGuid().ToString();
            var date = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            SynchronizeEventsEverySecond($"{{\"guid\":\"{Guid.NewGuid()}\",\"date\":{date},\"type\":\"ASSIGNED_TO\",\"entityType\":\"SHARE\",\"contextType\":\"DEVICE\",\"entity\":{{\"guid\":\"{share}\",\"name\":\"Team {share}\",\"type\":\"ADMIN\"}}}}");
            using (var proxy = ServiceFixture.Connect())
            {
                proxy.UnPausingSending();
                // Polling the local API while the timer ran stalled the synchronization here (likely the ambient
                // transaction Mono's WCF leaves on pool threads): the history is read in the process, then once
                // through the API.
                Assert.True(WaitFor(() => NotificationService.Instance.GetKodoHistoryList().Any(h => h.Message == "Team " + share)));
                Assert.Contains(proxy.GetKodoHistoryList(), h => h.Message == "Team " + share);
            }
        }

        /// <summary>The started service's event synchronization, on a server stand-in holding these events, ticking every second.</summary>
        private void SynchronizeEventsEverySecond(string events)
        {
            Settings.KodoServer = StartServerWithEvents(events);
            StartTsmBackup();
            Settings.OsUsername = "anna";
            Settings.UserGuid = KodoServerFixture.UserGuid;
            var synchronization = typeof(ApplicationService).GetField("_eventSynchronization", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ApplicationService.Instance);
            ((System.Timers.Timer)typeof(EventSynchronizationService).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(synchronization)).Interval = 1000;
        }

        /// <summary>
        /// A full page of 200 events that share one date, the date the next page starts at: the synchronization goes
        /// on past them to the share assigned a millisecond later.
        /// </summary>
        [Fact]
        public void EventSynchronization_FullPageOfEventsOfOneDate_GoesOnToTheEventsAfterIt()
        {
            var share = Guid.NewGuid().ToString();
            var date = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            var devices = Enumerable.Range(0, 200).Select(i => $"{{\"guid\":\"{Guid.NewGuid()}\",\"date\":{date},\"type\":\"CREATED\",\"entityType\":\"DEVICE\",\"contextType\":\"DEVICE\",\"entity\":{{\"guid\":\"{Guid.NewGuid()}\",\"name\":\"D{i}\"}}}}");
            SynchronizeEventsEverySecond(string.Join(",", devices) + $",{{\"guid\":\"{Guid.NewGuid()}\",\"date\":{date + 1},\"type\":\"ASSIGNED_TO\",\"entityType\":\"SHARE\",\"contextType\":\"DEVICE\",\"entity\":{{\"guid\":\"{share}\",\"name\":\"Team {share}\",\"type\":\"ADMIN\"}}}}");
            using (var proxy = ServiceFixture.Connect())
                proxy.UnPausingSending();

            Assert.True(WaitFor(() => NotificationService.Instance.GetKodoHistoryList().Any(h => h.Message == "Team " + share), 45));
        }

        [Fact]
        public void StorageManager_BrowseAndRestore_ThroughTheLocalApi()
        {
            var data = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            var path = Path.Combine(_dir, "data", "report.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            var change = new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), null, data.Length, File.GetLastWriteTime(path));
            Assert.True(change.CopyFileToTemp());
            new TsmBackupService().BackupObject(change);
            change.DeleteTempFile();

            using (var proxy = ServiceFixture.Connect())
            {
                var workstation = proxy.GetWorkstations().First();
                Assert.False(workstation.IsExternalDevice);
                var fileSpace = proxy.GetFileSpacesForWorkstation(workstation).Single();
                var directories = proxy.GetDirectoryFromWorkstation(fileSpace, change.Hl.Substring(0, change.Hl.Length - "data/".Length), DateTime.Now, workstation, false);
                Assert.Equal("data", directories.Single().Ll);
                var file = proxy.GetFileFromWorkstation(fileSpace, change.Hl, DateTime.Now, workstation, false, 50, 1).Single();
                Assert.Equal(path, file.FullName);
                Assert.Equal(path, proxy.SearchFileFromWorkstation(fileSpace, "report.bin", DateTime.Now, workstation).Single().FullName);
                Assert.Single(proxy.GetAvailableBackupVersionsFromWorkStation(file, workstation, false));
                Assert.Single(new ApiService().GetAvailableBackupVersions(file));

                long progress = 0;
                var target = Path.Combine(_dir, "restored.bin");
                var size = proxy.RestoreObject(file, null, target, i => progress += i);

                Assert.Equal(data.Length, size);
                Assert.Equal(data, File.ReadAllBytes(target));
                Assert.Equal(size, progress);
            }
        }

        /// <summary>
        /// A workstation whose node password the storage server refuses: the listings come back empty and the restore,
        /// after its retries, gives -1 with no file left.
        /// </summary>
        [Fact]
        public void StorageManager_RefusedNodePassword_GivesEmptyListingsAndFailedRestore()
        {
            var path = Path.Combine(_dir, "data", "a.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[1000]);
            var change = new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), null, 1000, File.GetLastWriteTime(path));
            Assert.True(change.CopyFileToTemp());
            new TsmBackupService().BackupObject(change);
            change.DeleteTempFile();

            using (var proxy = ServiceFixture.Connect())
            {
                var workstation = proxy.GetWorkstations().First();
                var file = proxy.GetFileFromWorkstation("/", change.Hl, DateTime.Now, workstation, false, 50, 1).Single();
                workstation.TsmNodePassword = "wrong";
                var target = Path.Combine(_dir, "restored.bin");

                Assert.Empty(proxy.GetFileSpacesForWorkstation(workstation));
                Assert.Empty(proxy.GetDirectoryFromWorkstation("/", "/", DateTime.Now, workstation, false));
                Assert.Empty(proxy.GetFileFromWorkstation("/", change.Hl, DateTime.Now, workstation, false, 50, 1));
                Assert.Empty(proxy.SearchFileFromWorkstation("/", "a.bin", DateTime.Now, workstation));
                Assert.Empty(proxy.GetAvailableBackupVersionsFromWorkStation(file, workstation, false));
                Assert.Equal(-1, proxy.RestoreObjectFromWorkstation(workstation, file, null, target, null));
                Assert.False(File.Exists(target));
            }
        }
    }
}
