/*
 * Tests the started service as a client reaches it through the proxy from ServiceFixture.Connect,
 * and BackupServiceByKodo directly against the server of KodoServerFixture. The service shares
 * this process's static Settings, so tests change values on Settings in place. They capture the
 * old values in a tuple first and put them back in finally, calling SaveSettings where the
 * database must hold them too. Results are read back through the proxy, from the backup table, or
 * from the server's state.json and stored blobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Mvvm.Configuration;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Jobs 5, 6, 7 and 10 run in the started service, called as the desktop client calls them (ApiProxyService).
    /// The licence, credentials and what the refused login would have brought are set by the test's own code.
    /// </summary>
    [Collection("LocalDatabase")]
    public class JobsBackupTests : GlobalService
    {
        /// <summary>
        /// The database fixture is received but not kept.
        /// </summary>
        public JobsBackupTests(LocalDatabaseFixture fixture)
        {
        }

        private static string NewDir()
        {
            // A unique folder under the system temp folder; each test deletes it in finally.
            var dir = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void SaveSettings()
        {
            // Saves the static Settings through ConfigurationService and keeps the object it
            // returns as the new Settings.
            using (var unitOfWork = new UnitOfWork())
                Settings = new ConfigurationService(unitOfWork).SaveSettings(Settings);
        }

        [Fact]
        public void BackupPolicy_SavedThroughTheApi_IsReadBackAndDecidesWhatIsIncluded()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            // IsFileIncluded answers only while the storage server's port answers.
            using (var proxy = ServiceFixture.Connect())
            {
                // These four values are changed for the test and restored first thing in finally.
                var (server, portNumber, useVpn, temp) = (Settings.Server, Settings.Port, Settings.UseVpn, Settings.TempDirectory);
                try
                {
                    Settings.Server = "127.0.0.1";
                    Settings.Port = KodoServerFixture.TsmPort;
                    Settings.UseVpn = true;
                    Settings.TempDirectory = Path.Combine(dir, "temp");

                    // An edited extension and a new one are saved in one call, then read back to
                    // see that both were kept.
                    var txt = proxy.GetFileExtensions().Single(e => e.Id == "txt");
                    txt.Description = "Text";
                    proxy.SaveFileExtensions(new List<FileExtension> { txt, new FileExtension("kdx", "TEST") });
                    var extensions = proxy.GetFileExtensions();
                    Assert.Equal("Text", extensions.Single(e => e.Id == "txt").Description);
                    Assert.Equal("TEST", extensions.Single(e => e.Id == "kdx").Type);
                    // The mail client type with Id 1 lists pst among its extensions.
                    Assert.Contains(proxy.GetEmailClientTypes().Single(c => c.Id == 1).Extensions, e => e.Id == "pst");

                    var settings = proxy.GetConfiguration();
                    // Include every extension in dir, and exclude kdx there as a custom rule.
                    settings.IncludesExcludes = new List<IncludeExclude>
                    {
                        new IncludeExclude(dir, IncludeExcludeEntryType.Include, new List<FileExtension> { extensions.Single(e => e.Id == "*") }),
                        new IncludeExclude(dir, IncludeExcludeEntryType.Exclude, new List<FileExtension> { extensions.Single(e => e.Id == "kdx") }) { IsCustom = true }
                    };
                    settings.BackupEmailSetting = new BackupEmailSetting { ClientTypeId = 1, IsCustom = true, IsMondaySelected = true };
                    // The saved rules are what IsFileIncluded and IsDirectoryIncluded below go by.
                    proxy.SaveBackupConfiguration(settings);

                    var read = proxy.GetConfiguration();
                    // No caller of the proxy asks these two; the service's own object answers them.
                    var api = new ApiService();
                    // Included and Excluded each hold the one rule of their type.
                    Assert.Equal(dir, read.Included.Single().Path);
                    Assert.Equal("*", read.Included.Single().Extensions.Single().Id);
                    Assert.True(read.Excluded.Single().IsCustom);
                    Assert.Equal(1, read.BackupEmailSetting.ClientTypeId);
                    Assert.True(read.BackupEmailSetting.IsCustom && read.BackupEmailSetting.IsMondaySelected);

                    Assert.True(api.IsFileIncluded(Path.Combine(dir, "a.txt")));
                    File.WriteAllText(Path.Combine(dir, "b.kdx"), "b");
                    // The kdx exclude overrides the include of every extension.
                    Assert.False(api.IsFileIncluded(Path.Combine(dir, "b.kdx")));
                    Assert.True(api.IsDirectoryIncluded(dir));
                    // The rule covers dir, not the temp folder that holds it.
                    Assert.False(api.IsDirectoryIncluded(Path.GetTempPath()));

                    // A rule dropped on the client is deleted from the database.
                    read.IncludesExcludes.RemoveAll(i => i.Type == IncludeExcludeEntryType.Include);
                    proxy.SaveBackupConfiguration(read);
                    // With the include rule removed and saved, a.txt is no longer included and
                    // only the exclude rule remains.
                    Assert.False(api.IsFileIncluded(Path.Combine(dir, "a.txt")));
                    Assert.Single(proxy.GetConfiguration().IncludesExcludes);
                }
                finally
                {
                    (Settings.Server, Settings.Port, Settings.UseVpn, Settings.TempDirectory) = (server, portNumber, useVpn, temp);
                    // All rules are cleared and saved so no later test finds them.
                    var settings = proxy.GetConfiguration();
                    settings.IncludesExcludes.Clear();
                    proxy.SaveBackupConfiguration(settings);
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void EmailPopup_ClosedWhileTheSettingsHaveNoEmailBackup_LeavesBackupUnset()
        {
            // The popup reads the mail client types from the started service.
            using (var proxy = ServiceFixture.Connect())
            {
                var settings = proxy.GetConfiguration();
                // The settings the popup view model is built from have no email backup.
                settings.BackupEmailSetting = null;
                var applications = new BackupPolicyApplicationsViewModel(settings, proxy.GetFileExtensions(), new List<string>());
                // Checking email opens the popup; closing it with nothing chosen must leave email
                // backup off and hide the popup.
                applications.IsEmailChecked = true;

                applications.BackupPolicyEmailViewModel.CloseEmailPopupClick.Execute(null);

                Assert.False(applications.IsEmailSetToBackup);
                Assert.False(applications.IsEmailApplicationsPopupVisible);
            }
        }
            [Fact]
        public void Encryption_SwitchedOnThroughTheApi_ThenItsPasswordChanged()
        {
            using (var proxy = ServiceFixture.Connect())
            {
                // Server, device and encryption settings are captured for restoring in finally.
                var (server, device, encryption) = (Settings.KodoServer, Settings.DeviceGuid, Settings.EncryptionSettings);
                try
                {
                    Settings.KodoServer = KodoServerFixture.Address;
                    // A device of its own: switching encryption on deletes the device's backups on the server.
                    Settings.DeviceGuid = Guid.NewGuid().ToString();
                    // What the refused login would have brought: the policy allows encryption.
                    Settings.EncryptionSettings = new EncryptionSettings { EncryptionAllowed = true };
                    // The proxy takes passwords in the stored form that EncryptString gives.
                    var first = Encryption.EncryptString("first pass".ToSecureString());
                    var second = Encryption.EncryptString("second pass".ToSecureString());

                    var info = proxy.IsEncriptionEnable();
                    // A new device with encryption allowed starts with no password and encryption
                    // off.
                    Assert.True(info.IsValid && info.EncryptionAllowed && info.EmptyEncryptionPassword);
                    Assert.False(info.UseEncryption);

                    // Switching on with an empty password is refused; with a password it succeeds.
                    Assert.Equal(EncryptionSettingsResult.EncryptionPasswordRequired, proxy.SetEncryptionSettings(true, "", "").ResultTyp);
                    Assert.Equal(EncryptionSettingsResult.OK, proxy.SetEncryptionSettings(true, first, "").ResultTyp);
                    info = proxy.IsEncriptionEnable();
                    Assert.True(info.UseEncryption);
                    Assert.False(info.EmptyEncryptionPassword);
                    // The saved password decrypts back to the one given.
                    Assert.Equal("first pass", Settings.EncryptionSettings.GetPassword());

                    // The new password comes first, the current one second.
                    Assert.Equal(EncryptionSettingsResult.OK, proxy.ChangeEncryptionPassword(second, first).ResultTyp);
                    Assert.Equal("second pass", Settings.EncryptionSettings.GetPassword());
                    // The server holds the key under the new password now: the old one is refused.
                    Assert.Equal(EncryptionSettingsResult.IncorrectPassword, proxy.ChangeEncryptionPassword(first, first).ResultTyp);
                    Assert.Equal("second pass", Settings.EncryptionSettings.GetPassword());
                }
                finally
                {
                    // Encryption is switched off and the password cleared before saving; only then
                    // is the captured object put back in memory.
                    Settings.EncryptionSettings.UseEncryption = false;
                    Settings.EncryptionSettings.EncryptionPassword = string.Empty;
                    (Settings.KodoServer, Settings.DeviceGuid) = (server, device);
                    SaveSettings();
                    Settings.EncryptionSettings = encryption;
                }
            }
        }

        [Fact]
        public void Encryption_WithNoPolicyYet_AsksTheServerAndReportsTheRefusedLogin()
        {
            using (var proxy = ServiceFixture.Connect())
            {
                var (server, id, secret, encryption) = (Settings.KodoServer, Settings.ClientId, Settings.ClientSecret, Settings.EncryptionSettings);
                try
                {
                    Settings.KodoServer = KodoServerFixture.Address;
                    (Settings.ClientId, Settings.ClientSecret) = (KodoServerFixture.DeviceClientId, KodoServerFixture.DeviceClientSecret);
                    // With no policy held, the service has to ask the server.
                    Settings.EncryptionSettings = null;

                    var result = proxy.SetEncryptionSettings(true, Encryption.EncryptString("pass".ToSecureString()), "");
                    // The failed login comes back as UnexpectedError, with the AuthorizationFailed
                    // text as its detail.
                    Assert.Equal(EncryptionSettingsResult.UnexpectedError, result.ResultTyp);
                    Assert.Equal(Tallatix.Kodo.Core.Properties.Resources.AuthorizationFailed, result.ResultDetail);
                    // Cleared again before asking IsEncriptionEnable, which must report invalid
                    // with no policy.
                    Settings.EncryptionSettings = null;
                    Assert.False(proxy.IsEncriptionEnable().IsValid);
                }
                finally
                {
                    (Settings.KodoServer, Settings.ClientId, Settings.ClientSecret, Settings.EncryptionSettings) = (server, id, secret, encryption);
                }
            }
        }

        [Fact]
        public void PolicySynchronization_OfTheStartedService_MeetsTheRefusedLicence()
        {
            using (var proxy = ServiceFixture.Connect())
            {
                // The service's own PolicySynchronizationService is read from a private field of
                // ApplicationService.Instance, so the sync runs on the object the service uses.
                var policy = (PolicySynchronizationService)typeof(ApplicationService)
                    .GetField("_policySynchronization", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ApplicationService.Instance);
                var (server, id, secret, tsm, temp) = (Settings.KodoServer, Settings.ClientId, Settings.ClientSecret, Settings.Server, Settings.MaxTempSize);
                try
                {
                    Settings.KodoServer = KodoServerFixture.Address;
                    (Settings.ClientId, Settings.ClientSecret) = (KodoServerFixture.DeviceClientId, KodoServerFixture.DeviceClientSecret);
                    (Settings.Server, Settings.MaxTempSize, Settings.ValidLicence) = ("tsm.example", 123, true);
                    SaveSettings();

                    // Runs directly on this thread rather than waiting for the service to run it.
                    policy.PolicySynchronization();

                    var read = proxy.GetConfiguration();
                    // The licence is now false, while the transfer, temp limit and storage server
                    // are unchanged.
                    Assert.False(read.ValidLicence);
                    Assert.False(read.UseKodoAPI);
                    Assert.Equal(123, read.MaxTempSize);
                    Assert.Equal("tsm.example", read.Server);
                    // The refusal appears in the history as a TrialExpired entry, matched by its
                    // title.
                    var refused = new Notification(NotificationType.TrialExpired, NotificationCategory.KodoHistory).GetTitleByNotificationType();
                    Assert.Contains(proxy.GetKodoHistoryList(), h => h.Title == refused);
                }
                finally
                {
                    (Settings.KodoServer, Settings.ClientId, Settings.ClientSecret, Settings.Server, Settings.MaxTempSize) = (server, id, secret, tsm, temp);
                    // ValidLicence is not in the captured tuple, so it is set false and everything
                    // is saved.
                    Settings.ValidLicence = false;
                    SaveSettings();
                }
            }
        }
            /// <summary>The stand-in's record of a file: its last version, or null.</summary>
        private static JToken ServerVersion(string name)
        {
            // A path matches only when the name follows a '/', so "kept.txt" does not match a path
            // ending in "xkept.txt". With no match the result is null; otherwise it is the last
            // entry of that object's versions.
            var state = JObject.Parse(File.ReadAllText(Path.Combine(KodoServerFixture.DataDir, "state.json")));
            return state["objects"].FirstOrDefault(o => ((string)o["path"]).EndsWith("/" + name))?["versions"].Last;
        }

        /// <summary>
        /// Checks up to 60 times, 500 ms apart, then returns one more check, so the answer is the
        /// state after the last wait.
        /// </summary>
        private static bool WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 60 && !done(); i++)
                Thread.Sleep(500);
            return done();
        }

        [Fact]
        public void RestBackup_OfTheStartedService_UploadsANewFileAndDeletesARemovedOne()
        {
            var dir = NewDir();
            var watched = Path.Combine(dir, "watched");
            Directory.CreateDirectory(watched);
            // True while the backup table holds a record for kept.txt in the watched folder.
            Func<bool> recorded = () =>
            {
                using (var unitOfWork = new UnitOfWork())
                    return new BackupRepository(unitOfWork).Get(watched + Path.DirectorySeparatorChar, "kept.txt") != null;
            };
            try
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // Points the service at the fixture's server; the REST transfer and temp
                    // folder are set in memory and saved with the configuration below.
                    proxy.ChangeServer(KodoServerFixture.Address);
                    (Settings.UseKodoAPI, Settings.TempDirectory) = (true, Path.Combine(dir, "temp"));
                    var settings = proxy.GetConfiguration();
                    var all = proxy.GetFileExtensions().Single(e => e.Id == "*");
                    // A rule ending in "\...\", so the folder and everything below it are watched.
                    settings.IncludesExcludes = new List<IncludeExclude> { new IncludeExclude(watched + @"\...\", IncludeExcludeEntryType.Include, new List<FileExtension> { all }) };
                    proxy.SaveBackupConfiguration(settings);
                }
                // The service picks the queue of the transfer its saved settings name when it starts.
                ServiceFixture.Stop();
                using (var proxy = ServiceFixture.Connect())
                {
                    (Settings.ClientId, Settings.ClientSecret, Settings.DeviceGuid) = (KodoServerFixture.DeviceClientId, KodoServerFixture.DeviceClientSecret, KodoServerFixture.DeviceGuid);
                    Settings.ValidLicence = true;
                    // Saving the configuration again stores the values just set on Settings.
                    proxy.SaveBackupConfiguration(proxy.GetConfiguration());
                    File.WriteAllText(Path.Combine(watched, "kept.txt"), "hello");
                    Assert.True(WaitFor(recorded));
                    var version = ServerVersion("kept.txt");
                    // The version's guid names the blob file on the server, which must hold the
                    // written content.
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(KodoServerFixture.DataDir, "blobs", (string)version["guid"])));

                    File.Delete(Path.Combine(watched, "kept.txt"));
                    Assert.True(WaitFor(() => !recorded()));
                    // The server's version carries a non-zero deleted value once the delete went
                    // through.
                    Assert.NotEqual(0, (long)ServerVersion("kept.txt")["deleted"]);
                }
            }
            finally
            {
                (Settings.UseKodoAPI, Settings.ValidLicence, Settings.ClientId, Settings.ClientSecret, Settings.DeviceGuid) = (false, false, null, null, null);
                Settings.IncludesExcludes.Clear();
                SaveSettings();
                ServiceFixture.Stop();
                Directory.Delete(dir, true);
            }
        }
            [Fact]
        public void RestBackupService_StagesNoFileItMustNot_SendsNothingUnencrypted_AndTakesFileNotFoundAsDeleted()
        {
            var dir = NewDir();
            var saved = Settings;
            // A new Settings object with a fresh device guid; the previous one is put back in
            // finally.
            Settings = new Settings { KodoServer = KodoServerFixture.Address, ClientId = "c", ClientSecret = "s", DeviceGuid = Guid.NewGuid().ToString(), TempDirectory = Path.Combine(dir, "temp") };
            // Writes "hello" to the named file and returns a Created change for it.
            Func<string, FileSystemChangeDto> change = name =>
            {
                File.WriteAllText(Path.Combine(dir, name), "hello");
                return new FileSystemChangeDto(Path.Combine(dir, name), ChangeType.Created, Settings.TempDirectory, "");
            };
            try
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    var backup = new BackupServiceByKodo(unitOfWork);
                    var repository = new BackupRepository(unitOfWork);

                    // A full temp folder: nothing staged, the server told.
                    Func<int> told = () => Regex.Matches(File.ReadAllText(Path.Combine(KodoServerFixture.DataDir, "state.json")), "TEMP_SIZE_EXCEEDED").Count;
                    var before = told();
                    // A limit of 1 is smaller than the 5-byte file, so staging is refused.
                    TempDirHelper.SetMaxTempSize(1);
                    Assert.False(backup.TrySendToTemporaryStorage(change("full.txt")));
                    Assert.DoesNotContain(repository.GetAllTemporaryBackupFiles(), t => t.Ll == "full.txt");
                    Assert.True(told() > before);
                    TempDirHelper.SetMaxTempSize(0);

                    // A name of 128 U+017C characters is 256 UTF-8 bytes, too long as in
                    // IsPathToLongForTSM, so it is not staged.
                    Assert.False(backup.TrySendToTemporaryStorage(new FileSystemChangeDto(Path.Combine(dir, new string('\u017c', 128)), ChangeType.Created, Settings.TempDirectory, "")));
                    File.WriteAllText(Path.Combine(dir, "empty.txt"), "");
                    // An empty file is not staged either.
                    Assert.False(backup.TrySendToTemporaryStorage(new FileSystemChangeDto(Path.Combine(dir, "empty.txt"), ChangeType.Created, Settings.TempDirectory, "")));
                    // A delete of a file never backed up is not sent.
                    Assert.False(backup.TrySendToTemporaryStorage(new FileSystemChangeDto(Path.Combine(dir, "never.txt"), ChangeType.Deleted)));

                    // Encryption on and no password: nothing goes unencrypted instead.
                    Settings.EncryptionSettings = new EncryptionSettings { UseEncryption = true };
                    var secret = change("unsent.txt");
                    // Staging does not need the password; the send then fails and leaves no record
                    // and no server version.
                    Assert.True(backup.TrySendToTemporaryStorage(secret));
                    Assert.False(backup.TrySendToRemoteStorage(secret));
                    Assert.Null(repository.Get(secret.Hl, secret.Ll));
                    Assert.Null(ServerVersion("unsent.txt"));
                    Settings.EncryptionSettings = null;
                    // The staging row, keyed by Hl, Ll and BackupDate, is removed so it does not
                    // remain.
                    repository.DeleteEntity(repository.GetTemporaryBackupFile(secret.Hl, secret.Ll, secret.BackupDate));
                    unitOfWork.Commit();

                    // The server answers FileNotFound to the delete of a file it does not hold: done, the record goes.
                    var recorded = change("recorded.txt");
                    // Seeds a record as if recorded.txt had been uploaded, then deletes the file,
                    // so the server is asked to delete a file it does not hold.
                    var row = recorded.Map<FileSystemChangeDto, BackupFile>(true);
                    row.Backup(recorded.BackupDate, recorded.CheckSum, 5);
                    repository.AddEntity(row);
                    unitOfWork.Commit();
                    File.Delete(recorded.FullName);
                    var delete = new FileSystemChangeDto(recorded.FullName, ChangeType.Deleted);
                    Assert.True(backup.TrySendToTemporaryStorage(delete));
                    Assert.True(backup.TrySendToRemoteStorage(delete));
                    // FileNotFound is taken as done: the send succeeds and the record is gone.
                    Assert.Null(repository.Get(delete.Hl, delete.Ll));
                }
            }
            finally
            {
                // Reset again in case an assertion failed while the limit of 1 was set.
                TempDirHelper.SetMaxTempSize(0);
                Settings = saved;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RestBackupService_UploadOrRecordThatFails_IsSentAgain()
        {
            var dir = NewDir();
            var saved = Settings;
            Settings = new Settings { KodoServer = KodoServerFixture.Address, ClientId = "c", ClientSecret = "s", DeviceGuid = Guid.NewGuid().ToString(), TempDirectory = Path.Combine(dir, "temp") };
            File.WriteAllText(Path.Combine(dir, "locked.txt"), "hello");
            // One change object is sent twice, and each attempt is expected to fail.
            var change = new FileSystemChangeDto(Path.Combine(dir, "locked.txt"), ChangeType.Created, Settings.TempDirectory, "");
            try
            {
                using (var unitOfWork = new UnitOfWork())
                using (var writer = new System.Data.SqlServerCe.SqlCeConnectionFactory().CreateConnection(ApplicationConfigurationManager.ConnectionString))
                using (var command = writer.CreateCommand())
                {
                    var backup = new BackupServiceByKodo(unitOfWork);
                    Assert.True(backup.TrySendToTemporaryStorage(change));
                    // The server cannot be reached: nothing is recorded.
                    Settings.KodoServer = "127.0.0.1:1";
                    Assert.False(backup.TrySendToRemoteStorage(change));
                    Assert.Null(new BackupRepository(unitOfWork).Get(change.Hl, change.Ll));
                    Settings.KodoServer = KodoServerFixture.Address;
                    // Another writer holds the database while the file is sent, past the commit's time-out.
                    ((System.Data.SQLite.SQLiteConnection)((System.Data.Entity.DbContext)unitOfWork.DataContext).Database.Connection).DefaultTimeout = 1;
                    writer.Open();
                    // BEGIN IMMEDIATE takes SQLite's write lock at once and holds it until the
                    // ROLLBACK below.
                    command.CommandText = "BEGIN IMMEDIATE";
                    command.ExecuteNonQuery();

                    // The record cannot be committed while the lock is held, so the send is
                    // reported failed.
                    Assert.False(backup.TrySendToRemoteStorage(change));
                    command.CommandText = "ROLLBACK";
                    command.ExecuteNonQuery();
                }
                // A fresh unit of work confirms no record was kept, then removes the staging row.
                using (var unitOfWork = new UnitOfWork())
                {
                    var repository = new BackupRepository(unitOfWork);
                    Assert.Null(repository.Get(change.Hl, change.Ll));
                    repository.DeleteEntity(repository.GetTemporaryBackupFile(change.Hl, change.Ll, change.BackupDate));
                    unitOfWork.Commit();
                }
            }
            finally
            {
                Settings = saved;
                Directory.Delete(dir, true);
            }
        }
    }
}
