/*
 * Runs the server-backed jobs of the local API against a server fixture, using a user and device
 * that this class deploys once per process through the Lazy Device field. The constructor loads
 * the stored settings row, points it at that device and logs in, and Dispose puts the prior
 * Settings and ClientSettings back and removes the test's temp directory. Upload writes a file and
 * sends it, either plain or encrypted with Password, and the browse, restore, tag and version
 * tests then read that data back through the service proxy. OnChannel covers operations the proxy
 * lacks by opening a raw duplex channel on its own thread and passing any exception back to the
 * caller.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.Kodo.Core.Services.Tsm;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// The server jobs of the local API as the desktop client runs them, through the started service against the
    /// server stand-in: devices and users with a photo, browse and restore, tags and protected objects. The device
    /// credentials are set by the test's own code.
    /// </summary>
    [Collection("LocalDatabase")]
    public class JobsServerTests : GlobalService, IDisposable
    {
        /// <summary>The device's encryption password: its first use sets it on the server.</summary>
        private const string Password = "restore pass 1";

        /// <summary>A user and device of these tests' own, deployed once: the seeded device's keys are other tests' too.</summary>
        private static readonly Lazy<Settings> Device = new Lazy<Settings>(Deploy);

        /// <summary>
        /// The Settings and ClientSettings references in place before the test. Dispose assigns
        /// them back.
        /// </summary>
        private readonly Settings _settingsBefore;
        private readonly ClientSettings _clientSettingsBefore;
        /// <summary>
        /// A fresh temp root for each test instance, holding uploaded sources, temp copies and
        /// restore targets. It is deleted recursively in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jobs-server-" + Guid.NewGuid().ToString("N"));

        public JobsServerTests(LocalDatabaseFixture fixture)
        {
            // The references are kept before the Settings assignment below replaces the shared
            // instance.
            _settingsBefore = Settings;
            _clientSettingsBefore = ClientSettings;
            Directory.CreateDirectory(_dir);
            ServiceFixture.EnsureStarted();
            // The stored row, where there is one, so that jobs which save the settings keep a single row.
            using (var unitOfWork = new UnitOfWork())
                Settings = new ConfigurationService(unitOfWork).GetSettings() ?? new Settings();
            Settings.KodoServer = KodoServerFixture.Address;
            Settings.ClientId = Device.Value.ClientId;
            Settings.ClientSecret = Device.Value.ClientSecret;
            Settings.DeviceGuid = Device.Value.DeviceGuid;
            // All four values come from the one deployment, so the credentials, user and device
            // agree on the server.
            Settings.UserGuid = Device.Value.UserGuid;
            // The session cookie names the device for the calls that name none.
            new LoginService(Settings.KodoServer, Settings.ClientId, Settings.ClientSecret).Login();
        }

        private static Settings Deploy()
        {
            var server = KodoServerFixture.Address;
            // The deployment token is Base64 of a small JSON object naming the server and the user
            // name. ConfirmDeployment answers with the client credentials and the user GUID.
            var token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{{\"server\":\"{server}\",\"userName\":\"jobs-server@example.test\"}}"));
            var deployed = new DeploymentService(server).ConfirmDeployment(token).Content;
            var devices = new DevicesService(server, deployed.ClientId, deployed.ClientSecret);
            devices.Login();
            // Single throws unless the new user has exactly one device. That device's GUID becomes
            // the one all these tests use.
            var device = devices.GetAllDevice(deployed.UserGuid).Single();
            return new Settings { ClientId = deployed.ClientId, ClientSecret = deployed.ClientSecret, UserGuid = deployed.UserGuid, DeviceGuid = device.Guid };
        }

        public void Dispose()
        {
            Settings = _settingsBefore;
            ClientSettings = _clientSettingsBefore;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// An operation the desktop client's proxy does not wrap, on a channel of the same endpoint, made, used and
        /// aborted on a thread of its own (Mono leaves an ambient transaction on the thread that makes a channel).
        /// </summary>
        private static T OnChannel<T>(Func<IApiService, T> call)
        {
            // The result and error are written on the worker thread and read only after Join, so
            // the caller sees them once the thread has ended.
            var result = default(T);
            Exception error = null;
            var thread = new Thread(() =>
            {
                var factory = new DuplexChannelFactory<IApiService>(new InstanceContext(new ApiProxyService()), ApiProxyService.EndpointName);
                var channel = factory.CreateChannel();
                try
                {
                    // A failing call is caught so that the channel and factory are still aborted.
                    // The exception is then thrown again on the calling thread.
                    result = call(channel);
                }
                catch (Exception e)
                {
                    error = e;
                }
                ((ICommunicationObject)channel).Abort();
                factory.Abort();
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
            return result;
        }

        private string Upload(string name, string content, bool encrypted = false)
        {
            // Files go under _dir/data, so every upload of a test shares one directory that
            // ListMobileDir can list. Uploading the same name twice adds a second version.
            var path = Path.Combine(_dir, "data", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            // Size is set from the string length, which matches the byte count for the ASCII text
            // these tests use.
            var change = new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), "") { Size = content.Length };
            Assert.True(change.CopyFileToTemp());
            using (var files = new BackupFileRestService(Settings.KodoServer))
            {
                if (!encrypted)
                    Assert.NotNull(files.SendFile(change));
                else
                {
                    // The session key is obtained with the device password. Item1 is the key used
                    // to encrypt the content.
                    var key = files.GetSessionKeyAndEncryptedKeyGuid(Settings.DeviceGuid, Password);
                    Assert.True(files.BackupAndEncryptObject(change, key.Item1, CryptographyHelper.GenerateIV()));
                }
            }
            // The temp copy is removed, and the source path is returned so that tests can list its
            // directory or ask for its versions.
            change.DeleteTempFile();
            return path;
        }

        [Fact]
        public void DevicesAndUsers_WithAPhoto()
        {
            var photo = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
            using (var api = ServiceFixture.Connect())
                Assert.Null(api.GetUserPhoto(Settings.UserGuid));
            Directory.CreateDirectory(Path.Combine(KodoServerFixture.DataDir, "photos"));
            // The photo is stored under the user's GUID in the server's photos directory. The
            // calls below then return these exact bytes.
            File.WriteAllBytes(Path.Combine(KodoServerFixture.DataDir, "photos", Settings.UserGuid + ".jpg"), photo);
            using (var api = ServiceFixture.Connect())
            {
                Assert.Equal(Settings.DeviceGuid, api.GetAllDevice().Single().Guid);
                // GetUsers is not wrapped by the client proxy, so it goes through OnChannel.
                Assert.Contains(OnChannel(c => c.GetUsers()), u => u.Guid == Settings.UserGuid && u.FirstName == "jobs-server");
                var profile = api.GetUserProfile();
                Assert.Equal("jobs-server@example.test", profile.Email);
                Assert.Equal(photo, api.GetUserPhoto(Settings.UserGuid));

                var refreshed = api.RefreshUserPhoto();
                // Refreshing returns the same photo hash as the profile, and it updates the shared
                // Settings with the photo bytes and the full name.
                Assert.Equal(profile.PhotoMD5, refreshed.PhotoMD5);
                Assert.Equal(photo, Settings.UserPhoto);
                Assert.Equal(profile.UserFullName, Settings.UserFullName);
                // The overview logs the device in; the stand-in refuses the licence, so it stays empty.
                Assert.Null(api.GetDeviceStorageInfo().DeviceGuid);
            }
        }

        [Fact]
        public async Task BrowseAndRestoreFromTheServer_PlainAndEncrypted_WithProgressAndACancel()
        {
            var plain = Upload("plain.txt", "plain content");
            Upload("secret.txt", "secret content", true);
            // 3 × 262144 = 786432 bytes. At the 262144 bytes per second throttle set below, this
            // takes about three seconds, which leaves time to cancel.
            Upload("big.bin", new string('x', 3 * 262144));
            var dir = Path.GetDirectoryName(plain);
            var device = Settings.DeviceGuid;
            var target = Path.Combine(_dir, "restored");
            using (var api = ServiceFixture.Connect())
            {
                var listed = api.ListMobileDir(device, dir, DateTime.Now, false);
                // The names are sorted before comparing, so the listing order does not matter.
                Assert.Equal(new[] { "big.bin", "plain.txt", "secret.txt" }, listed.Select(e => e.Name).OrderBy(n => n));
                Assert.Equal(3, api.GetFilesList(device, dir, DateTime.Now).Count);
                Assert.Single(api.ListMobileVersion(device, plain));
                Assert.Single(api.GetBackupedFileVersions(device, plain));
                Assert.Equal("plain.txt", api.SearchKodoFile("plai", device, false).Single().Name);

                // Progress is added up across the downloads with Interlocked, because the
                // callbacks may run on other threads.
                long progress = 0;
                var element = listed.Single(e => e.Name == "plain.txt");
                // The return value is the number of bytes restored: 13, the length of "plain
                // content".
                Assert.Equal(13, api.DownloadMobileFile(new RestoreObject(element, device, null, RestoreSourceType.MobileDevice), target, n => Interlocked.Add(ref progress, n)));
                Assert.Equal("plain content", File.ReadAllText(target));

                var encrypted = new RestoreObject(listed.Single(e => e.Name == "secret.txt"), device, null, RestoreSourceType.MobileDeviceEncrypted) { EncryptionPasword = Password, IsEncrypted = true };
                // 14 bytes, the length of "secret content", decrypted with the device password.
                Assert.Equal(14, api.DownloadMobileEncryptedFile(encrypted, target, n => Interlocked.Add(ref progress, n)));
                Assert.Equal("secret content", File.ReadAllText(target));

                // A second connection cancels the throttled download, as the restore window does.
                ClientSettings = new ClientSettings { MaximumDownloadBytesPerSecond = 262144 };
                var started = new ManualResetEventSlim();
                // The first progress callback signals that the download is under way, so the
                // cancel lands during the transfer and not before it.
                var download = Task.Run(() => api.DownloadMobileFile(new RestoreObject(listed.Single(e => e.Name == "big.bin"), device, null, RestoreSourceType.MobileDevice), target, n => started.Set()));
                Assert.True(started.Wait(30000));
                using (var other = ServiceFixture.Connect())
                    other.CancelRestoring();
                // Cancelled, the file is gone and the restore is reported as failed.
                Assert.Equal(-1, await download);
                Assert.False(File.Exists(target));
                // At least 13 + 14 = 27 bytes have been reported by the two finished downloads.
                // Bytes from the cancelled one may add to that total.
                Assert.True(Interlocked.Read(ref progress) >= 27);
            }
        }

        /// <summary>
        /// The encrypted object of the storage manager (sent and confirmed as the engine's TSM path does), restored
        /// through the workstation with the key the server keeps for the confirmed version.
        /// </summary>
        [Fact]
        public void EncryptedObjectOfTheStorageManager_IsRestoredWithTheServersKey_AndNotWithAWrongPassword()
        {
            // The storage manager keeps its objects under this test's directory. Existing sessions
            // are closed, so the next session opens against this storage.
            Environment.SetEnvironmentVariable("TSMAPI_STORAGE", Path.Combine(_dir, "storage"));
            TsmSessionProvider.Instance.CloseALLSession();
            Settings.Server = "127.0.0.1";
            Settings.NodeName = "NODE";
            // These settings connect the backup service to the storage node. Dispose restores the
            // prior Settings afterwards.
            Settings.SecurePassword = Encryption.ToSecureString("secret");
            var path = Path.Combine(_dir, "data", "tsm.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "kept by the storage manager");
            var change = new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), null) { Size = 27 };
            Assert.True(change.CopyFileToTemp());
            Element confirmed;
            using (var rest = new BackupRESTService(Settings.KodoServer))
            using (var tsm = new TsmBackupService())
            {
                var key = rest.GetSessionKeyAndEncryptedKeyGuid(Settings.DeviceGuid, Password);
                var iv = CryptographyHelper.GenerateIV(12);
                // The size is replaced with what the storage manager stored. The confirmation then
                // registers that object, its IV and the key GUID (Item2) with the server.
                change.Size = tsm.BackupAndEncryptObject(change, key.Item1, iv);
                confirmed = rest.ConfirmFileEncryption(change, iv, key.Item2);
            }
            // Single requires the storage to hold exactly this one object. The confirmed GUID ties
            // the object to the key the server keeps.
            var restore = new RestoreObject(new TsmListService().GetAllFilesFromRemoteStorage(true).Single())
            {
                FileGuid = confirmed.Guid, DeviceGuid = Settings.DeviceGuid, EncryptionPasword = Password, IsEncrypted = true, RestoreSourceType = RestoreSourceType.TSMEncrypted
            };
            var target = Path.Combine(_dir, "restored.txt");
            var workstation = new Workstation { TsmNodeName = "NODE", TsmNodePassword = "secret" };
            try
            {
                using (var api = ServiceFixture.Connect())
                {
                    // A positive result means the object was found, decrypted and written to the
                    // target.
                    Assert.True(api.RestorEncryptedObject(workstation, restore, null, target, null) > 0);
                    Assert.Equal("kept by the storage manager", File.ReadAllText(target));
                    File.Delete(target);

                    // A restore that fails (no version yet at that time) with no progress callback is retried, then -1.
                    Assert.Equal(-1, new RestoreService().RestorEncryptedObject("127.0.0.1", "NODE", "secret", restore, DateTime.Now.AddDays(-1), target, 1, null));
                    // With no encryption settings there is no password to open the key with.
                    Settings.EncryptionSettings = null;
                    // RestorEncryptedObjectFromCurrentWorkstation is not wrapped by the proxy.
                    // With EncryptionSettings cleared it returns -2.
                    Assert.Equal(-2, OnChannel(c => c.RestorEncryptedObjectFromCurrentWorkstation(restore, null, target)));

                    // The key does not open with it; the restore window counts any negative answer as a failed file.
                    restore.EncryptionPasword = "wrong pass";
                    Assert.True(api.RestorEncryptedObject(workstation, restore, null, target, null) < 0);
                    // A failed decryption leaves no partial file at the target.
                    Assert.False(File.Exists(target));
                }
            }
            finally
            {
                // Sessions are closed again, so later tests do not reuse one bound to this test's
                // storage.
                TsmSessionProvider.Instance.CloseALLSession();
            }
        }

        [Fact]
        public void TagsAndProtectedObjects_WithSearchAndVersions()
        {
            Upload("tagged.txt", "first");
            // The second upload of the same name adds a second version, which
            // GetProtectedObjectVersions counts below.
            Upload("tagged.txt", "second");
            var search = new ProtectedObjectUserSearchRequest { Name = "tagged.txt" };

            // Page size 30 and page 1 return the single match for the name.
            var found = OnChannel(c => c.SearchProtectedObject(search, null, 30, 1, null)).Values.Single();
            Assert.Equal(2, OnChannel(c => c.GetProtectedObjectVersions(found.Guid)).Count);
            // An ordinary file becomes an element of its type, shown by its name.
            var element = found.ToElement();
            Assert.Equal(ElementType.FILE, element.Rel);
            Assert.Equal("tagged.txt", element.DisplayName);

            var tag = OnChannel(c => c.AddNewTag(new TagDTO { Name = "Job16", Description = "new", Scope = TagScope.USER }));
            tag.Name = "Job16 edited";
            // EditTag returns the updated tag, and GetAllTags shows the change under the same
            // GUID.
            Assert.Equal("Job16 edited", OnChannel(c => c.EditTag(tag)).Name);
            Assert.Contains(OnChannel(c => c.GetAllTags()), t => t.Guid == tag.Guid && t.Name == "Job16 edited");

            var tags = new TagsGuidList();
            tags.Add(tag.Guid);
            // The object is given exactly the one tag in the list. The later search shows that the
            // server stored it.
            var tagged = OnChannel(c => c.EditProtectedObjectTag(new ProtectedObjectDetails { Guid = found.Guid, Name = found.Name }, tags));
            Assert.Equal(tag.Guid, tagged.Tags.Single().guid);
            Assert.Equal(tag.Guid, OnChannel(c => c.SearchProtectedObject(search, null, 30, 1, null)).Values.Single().Tags.Single().guid);

            Assert.True(OnChannel(c => c.DeleteTag(tag)));
            // After deletion, the tag is gone from the full list.
            Assert.DoesNotContain(OnChannel(c => c.GetAllTags()), t => t.Guid == tag.Guid);
        }

        [Fact]
        public void RestoreFromTheServer_WithAWrongPasswordOrARefusedDownload_FailsAndLeavesNoFile()
        {
            var dir = Path.GetDirectoryName(Upload("locked.txt", "locked", true));
            var target = Path.Combine(_dir, "restored.txt");
            using (var api = ServiceFixture.Connect())
            {
                var element = api.ListMobileDir(Settings.DeviceGuid, dir, DateTime.Now, false).Single();
                var wrong = new RestoreObject(element, Settings.DeviceGuid, null, RestoreSourceType.MobileDeviceEncrypted) { EncryptionPasword = "wrong pass", IsEncrypted = true };
                // -2 means the key would not open with the given password. No file is left at the
                // target.
                Assert.Equal(-2, api.DownloadMobileEncryptedFile(wrong, target, null));
                Assert.False(File.Exists(target));
                // The server refuses an encrypted version asked for as a plain one.
                Assert.Equal(-1, api.DownloadMobileFile(new RestoreObject(element, Settings.DeviceGuid, null, RestoreSourceType.MobileDevice), target, null));
                Assert.False(File.Exists(target));
            }
        }

        [Fact]
        public void TagCalls_TheServerRefuses_GiveNoResultAndTellTheUser()
        {
            var tag = OnChannel(c => c.AddNewTag(new TagDTO { Name = "Job16 twin", Scope = TagScope.USER }));
            // A second tag with the same name is refused, and the call gives null.
            Assert.Null(OnChannel(c => c.AddNewTag(new TagDTO { Name = "Job16 twin", Scope = TagScope.USER })));
            var tags = new TagsGuidList();
            tags.Add(tag.Guid);
            // Tagging an object with a random GUID fails, and the call returns null.
            Assert.Null(OnChannel(c => c.EditProtectedObjectTag(new ProtectedObjectDetails { Guid = Guid.NewGuid().ToString(), Name = "gone.txt" }, tags)));
            Assert.True(OnChannel(c => c.DeleteTag(tag)));
            // Deleting the same tag a second time returns false.
            Assert.False(OnChannel(c => c.DeleteTag(tag)));

            using (var api = ServiceFixture.Connect())
            {
                // Refused calls are recorded as error entries in either history list, titled with
                // the tag name or the file name.
                var history = api.GetKodoHistoryList().Concat(api.GetFilesHistoryList()).ToList();
                Assert.Contains(history, h => h.Title == "Job16 twin" && h.MessageType == KodoMessageType.Error);
                Assert.Contains(history, h => h.Title == "gone.txt" && h.MessageType == KodoMessageType.Error);
            }
        }

        [Fact]
        public void ProtectedObjectCalls_WithTheServerUnreachable_ReportAFailure()
        {
            // FreePort supplies a port for a server address that these calls are expected not to
            // reach.
            using (var service = new ProtectedObjectsService("127.0.0.1:" + KodoServerFixture.FreePort()))
            {
                // With the server unreachable, a delete reports false and the other calls return
                // null.
                Assert.False(service.DeleteProtectedObject(Guid.NewGuid().ToString()));
                Assert.Null(service.GetKodoElements(Settings.UserGuid, "C:/data", DateTime.Now));
                Assert.Null(service.GetKodoElementsByType(Settings.UserGuid, "/C:/data", ElementType.FILE, DateTime.Now));
                Assert.Null(service.SetFolder("new", "C:/data/"));
            }
        }

        [Fact]
        public void SearchProtectedObject_RefusesAMissingOrEmptyNameAndSizesOrPagesOutOfRange()
        {
            // The ApiService is made in process, so these argument checks run without the service
            // or the server.
            var api = new ApiService();
            var search = new ProtectedObjectUserSearchRequest { Name = "none" };

            Assert.Throws<ArgumentNullException>(() => api.SearchProtectedObject(null));
            Assert.Throws<ArgumentException>(() => api.SearchProtectedObject(new ProtectedObjectUserSearchRequest { Name = "" }));
            // A negative size is refused, with "size" as the parameter name.
            Assert.Equal("size", Assert.Throws<ArgumentOutOfRangeException>(() => api.SearchProtectedObject(search, size: -1)).ParamName);
            // Page 0 is refused, so pages start at 1.
            Assert.Equal("page", Assert.Throws<ArgumentOutOfRangeException>(() => api.SearchProtectedObject(search, page: 0)).ParamName);
            // A size of 0 is accepted and gives an empty page.
            Assert.Empty(api.SearchProtectedObject(search, size: 0).Values);
        }
    }
}
