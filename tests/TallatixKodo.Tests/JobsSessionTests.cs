/*
 * Integration tests that drive the running service through the proxy from ServiceFixture.Connect,
 * against the server at KodoServerFixture.Address, and check what it saves, reports and queues.
 * Tests that change stored settings run inside KeepingSettings, which reads the database copy
 * first and puts it back afterwards, so the tests do not depend on their order. Next drains the
 * shared notification queue to find one kind of notification. The last four tests use their own
 * instance from GetNotificationServiceForUnitTest to check batching, the history cap and reads and
 * writes from two threads at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Deployment, sign-in, settings and protection state as the desktop client runs them: through ApiProxyService on
    /// the started service, against the server stand-in. Each test puts the stored settings back as it found them.
    /// </summary>
    [Collection("LocalDatabase")]
    public class JobsSessionTests : GlobalService
    {
        public JobsSessionTests(LocalDatabaseFixture fixture)
        {
            // Every test needs the service running before it connects a proxy, so the constructor
            // starts it.
            ServiceFixture.EnsureStarted();
        }

        private static string Token(string json)
        {
            // Base64 of the UTF-8 JSON with the trailing padding removed, e.g. "{}" becomes "e30="
            // and then "e30".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=');
        }

        /// <summary>Runs a job and then puts back the stored settings, the service's copy and the notification queue.</summary>
        private static void KeepingSettings(Action job)
        {
            // The in-memory Settings is captured before the job so the restore can tell whether it
            // was null to begin with.
            var global = Settings;
            Settings before;
            using (var unitOfWork = new UnitOfWork())
                before = new ConfigurationService(unitOfWork).GetSettings();
            try
            {
                job();
            }
            finally
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    var now = configurationService.GetSettings();
                    // With a stored row before the job, that row is saved back. With none before,
                    // any row the job created is deleted, so the database ends up as it was found.
                    if (before != null)
                        before = configurationService.SaveSettings(before);
                    else if (now != null)
                    {
                        configurationService.DeleteSettings(now);
                        unitOfWork.Commit();
                    }
                    // A null in-memory copy stays null. Otherwise it takes the restored row, or an
                    // empty Settings when there was none.
                    Settings = global == null ? null : before ?? new Settings();
                }
                // Notifications left by the job are cleared so they do not show up in the next
                // test's queue.
                NotificationService.Instance.ClearNotification();
            }
        }

        /// <summary>The first queued notification that matches, read as the client reads them (an empty queue would wait a minute).</summary>
        private static Notification Next(ApiProxyService proxy, Func<Notification, bool> match)
        {
            // The count is checked before every read because GetNotification on an empty queue
            // blocks. Notifications that do not match are read and dropped.
            while (NotificationService.Instance.GetCountNotificationInQueue() > 0)
            {
                var notification = proxy.GetNotification();
                if (notification != null && match(notification))
                    return notification;
            }
            // Null means the queue ran empty without a match.
            return null;
        }

        [Fact]
        public void Deployment_WithToken_RegistersTheDeviceAndKeepsItsCredentials()
        {
            KeepingSettings(() =>
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // The doubled braces are escapes in the interpolated string. The token carries
                    // the server address and user name, and "anna" is passed as the OS user name
                    // to store.
                    var result = proxy.ConfigureApplicationWithToken(Token($"{{\"kodoServer\":\"{KodoServerFixture.Address}\",\"userName\":\"{KodoServerFixture.UserEmail}\"}}"), "anna");
                    Assert.True(result.IsDeploymentSucceeded, result.Details);

                    var saved = proxy.GetConfiguration();
                    Assert.Equal(KodoServerFixture.Address, saved.KodoServer);
                    Assert.Equal(KodoServerFixture.UserGuid, saved.UserGuid);
                    Assert.Equal("anna", saved.OsUsername);
                    Assert.False(string.IsNullOrEmpty(saved.NodeName));
                    Assert.Equal(KodoServerFixture.TsmPort, saved.Port);
                    // The deployment token is not kept after use, and no licence is granted yet.
                    Assert.Null(saved.Token);
                    Assert.False(saved.ValidLicence);
                    // The client id the service saved must appear in the server's state file,
                    // which shows the device was registered there.
                    Assert.Contains(saved.ClientId, File.ReadAllText(Path.Combine(KodoServerFixture.DataDir, "state.json")));
                }
            });
        }

        [Fact]
        public void SignIn_RefusedByTheLicence_TellsTheClient_AndLogoutDropsTheCredentials()
        {
            KeepingSettings(() =>
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // The queue is cleared so that Next only sees notifications raised by this
                    // sign-in.
                    NotificationService.Instance.ClearNotification();
                    var result = proxy.Login(KodoServerFixture.Address, KodoServerFixture.UserEmail, KodoServerFixture.UserPassword, true, "anna", true);
                    Assert.False(result.IsLoginSucceeded);
                    Assert.Equal(KodoErrorCodes.TrialExpired, result.LoginErrorCodes);
                    Assert.False(string.IsNullOrEmpty(result.Details));
                    Assert.NotNull(Next(proxy, n => n.NotificationType == NotificationType.TrialExpired));
                    // A refusal repeated within ten minutes is shown once.
                    proxy.Login(KodoServerFixture.Address, KodoServerFixture.UserEmail, KodoServerFixture.UserPassword, true, "anna", true);
                    // The second refusal must not queue another TrialExpired notification, and the
                    // history must still hold exactly one entry for it.
                    Assert.Null(Next(proxy, n => n.NotificationType == NotificationType.TrialExpired));
                    Assert.Single(proxy.GetKodoHistoryList(), h => h.Title == Resources.TrialExpired);
                    Assert.False(proxy.GetConfiguration().ValidLicence);

                    // Credentials as a granted sign-in would have left them.
                    Settings.ClientId = KodoServerFixture.DeviceClientId;
                    Settings.ClientSecret = KodoServerFixture.DeviceClientSecret;
                    proxy.Logout();
                    Assert.NotNull(Next(proxy, n => n.NotificationType == NotificationType.LoggedOut));
                    Assert.Null(proxy.GetConfiguration().ClientId);
                    // After logout no credentials remain, so auto-login to the same server fails.
                    Assert.False(proxy.TryAutoLogin(KodoServerFixture.Address));

                    // The storage manager's sign-on, which registers a node at its first sign-on.
                    var node = "N" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    // The first sign-on registers the node with "secret". A second sign-on for the
                    // same node with another password is refused.
                    Assert.True(new ApiService().IsAuthenticated("127.0.0.1", node, "secret"));
                    Assert.False(new ApiService().IsAuthenticated("127.0.0.1", node, "wrong"));
                }
            });
        }

        [Fact]
        public void Settings_ServerLanguageAndBandwidth_AreSavedAndReadBack()
        {
            // Changing the language also changes the thread culture, the resource culture and the
            // REST language header, and client settings are stored apart from Settings.
            // KeepingSettings restores none of these, so they are saved here and put back at the
            // end.
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            var resources = Resources.Culture;
            var header = RestService.Language;
            var globalClient = ClientSettings;
            ClientSettings clientBefore;
            using (var unitOfWork = new UnitOfWork())
                clientBefore = new ConfigurationService(unitOfWork).GetClientSettings();
            KeepingSettings(() =>
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // An address that cannot be reached is still saved as given.
                    proxy.ChangeServer("127.0.0.1:1");
                    Assert.Equal("127.0.0.1:1", proxy.GetConfiguration().KodoServer);
                    // The installer calls the service itself.
                    new ApiService().SetServerAddressFromInstalator("127.0.0.1:2");
                    // The installer's address is ignored because a server is already set.
                    Assert.Equal("127.0.0.1:1", proxy.GetConfiguration().KodoServer);

                    proxy.SetKodoLanguage("pl-PL");
                    Assert.Equal("pl-PL", proxy.GetKodoLanguage());
                    Assert.Equal("pl-PL", proxy.GetConfiguration().Language);

                    var client = proxy.GetClientSettings();
                    client.MaximumUploadBytesPerSecond = 1000;
                    proxy.SaveClientSettings(client);
                    // Without the policy flag, the bandwidth the user saves is not kept.
                    Assert.NotEqual(1000, proxy.GetClientSettings().MaximumUploadBytesPerSecond);

                    // The server's policy allows the user to change the bandwidth.
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var configurationService = new ConfigurationService(unitOfWork);
                        // The policy is written directly to the database, creating a row if there
                        // is none, as a server policy would set it.
                        var allowed = configurationService.GetClientSettings() ?? new ClientSettings();
                        allowed.IsUserAllowToChangeBandwidth = true;
                        configurationService.SaveClientSettings(allowed);
                    }
                    client = proxy.GetClientSettings();
                    client.MaximumUploadBytesPerSecond = 1000;
                    client.MaximumDownloadBytesPerSecond = 2000;
                    proxy.SaveClientSettings(client);
                    client = proxy.GetClientSettings();
                    Assert.Equal(1000, client.MaximumUploadBytesPerSecond);
                    Assert.Equal(2000, client.MaximumDownloadBytesPerSecond);
                    // A change the policy allows is saved and marked as made by the user.
                    Assert.True(client.IsBandwidthChangedByUser);
                }
            });
            ClientSettings now;
            using (var unitOfWork = new UnitOfWork())
                now = new ConfigurationService(unitOfWork).GetClientSettings();
            // A client-settings row is only written back if one exists now. With none before, an
            // empty row with the current Id replaces the test's values.
            if (now != null)
                using (var unitOfWork = new UnitOfWork())
                    new ConfigurationService(unitOfWork).SaveClientSettings(clientBefore ?? new ClientSettings { Id = now.Id });
            ClientSettings = globalClient;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            Resources.Culture = resources;
            RestService.Language = header;
        }

        [Fact]
        public void ProtectionState_PausedAndResumed_IsReportedWithItsNotifications()
        {
            using (var proxy = ServiceFixture.Connect())
            {
                // Sending is resumed first so the test starts from an unpaused state, then
                // leftover notifications are cleared.
                proxy.UnPausingSending();
                NotificationService.Instance.ClearNotification();

                // A pause of int.MaxValue cannot lapse while the test runs, so the state must read
                // ProtectedDisable.
                proxy.PausingSendingFor(int.MaxValue);
                Assert.Equal(ProtectionState.ProtectedDisable, proxy.GetProtectedState());
                // The as-cast yields null for other notification types, so only a state-change
                // notification can match.
                Assert.NotNull(Next(proxy, n => (n as ProtectionStateChengedNotification)?.ProtectionState == ProtectionState.ProtectedDisable));

                // Resumed, the state is what the queue and the servers make it again.
                proxy.UnPausingSending();
                Assert.NotEqual(ProtectionState.ProtectedDisable, proxy.GetProtectedState());

                // This short pause must end within the one-second sleep, after which the state is
                // no longer ProtectedDisable.
                proxy.PausingSendingFor(300);
                Assert.Equal(ProtectionState.ProtectedDisable, proxy.GetProtectedState());
                Thread.Sleep(1000);
                Assert.NotEqual(ProtectionState.ProtectedDisable, proxy.GetProtectedState());
            }
        }

        [Fact]
        public void Deployment_TokenTheClientOrTheServerRefuses_SavesNothing_AndOneWithoutAUserSavesTheServerOnly()
        {
            KeepingSettings(() =>
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    var server = proxy.GetConfiguration().KodoServer;
                    // A string that does not decode as a token is refused with a fixed message.
                    var result = proxy.ConfigureApplicationWithToken("not a token", "anna");
                    Assert.False(result.IsDeploymentSucceeded);
                    Assert.Equal("Invalid deployment token provided.", result.Details);

                    // exp is the expiry time in seconds since the Unix epoch, so a value of 1 is
                    // long past and the token counts as expired.
                    result = proxy.ConfigureApplicationWithToken(Token($"{{\"kodoServer\":\"{KodoServerFixture.Address}\",\"userName\":\"{KodoServerFixture.UserEmail}\",\"exp\":1}}"), "anna");
                    Assert.False(result.IsDeploymentSucceeded);
                    Assert.Contains("expired", result.Details);
                    // Neither refused token changed the saved server.
                    Assert.Equal(server, proxy.GetConfiguration().KodoServer);

                    // A token with a server but no userName is accepted. It saves the server and
                    // registers no device, so ClientId stays null.
                    result = proxy.ConfigureApplicationWithToken(Token($"{{\"kodoServer\":\"{KodoServerFixture.Address}\"}}"), "anna");
                    Assert.True(result.IsDeploymentSucceeded);
                    var saved = proxy.GetConfiguration();
                    Assert.Equal(KodoServerFixture.Address, saved.KodoServer);
                    Assert.Null(saved.ClientId);
                }
            });
        }

        [Fact]
        public void SignIn_ServerThatDoesNotAnswer_EmptyOrRefusedTicket_AndRefusedPasswordChange_AreReported()
        {
            KeepingSettings(() =>
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    // The test expects no answer on port 1, so sign-in fails with the generic
                    // Other code and the connection-problem text.
                    var result = proxy.Login("127.0.0.1:1", KodoServerFixture.UserEmail, KodoServerFixture.UserPassword, true, "anna", false);
                    Assert.False(result.IsLoginSucceeded);
                    Assert.Equal(KodoErrorCodes.Other, result.LoginErrorCodes);
                    Assert.Equal(Resources.ConnectionProblem, result.Details);

                    // An empty Kerberos ticket is refused. A non-empty one is then refused by the
                    // server, after the saved server is set to that address.
                    Assert.False(proxy.KerberosLogin(KodoServerFixture.Address, "anna", ""));
                    proxy.ChangeServer(KodoServerFixture.Address);
                    Assert.False(proxy.KerberosLogin(KodoServerFixture.Address, "anna", "ticket"));

                    // The policy the set-password screen shows, and a change the server refuses.
                    Assert.Equal(8, proxy.GetPasswordPolicy(KodoServerFixture.Address, KodoServerFixture.UserEmail).MinPasswordLength);
                    var changed = proxy.SetPassword(KodoServerFixture.Address, KodoServerFixture.UserEmail, "Other1pass", false);
                    // The server refuses the change, and the refusal comes back as
                    // IncorrectLoginOrPassword.
                    Assert.Equal(KodoErrorCodes.IncorrectLoginOrPassword, changed.ErrorCode);
                }
            });
        }

        [Fact]
        public void Settings_UnknownLanguageIsRefused_AndTheInstallerFillsOnlyAnEmptyServer()
        {
            KeepingSettings(() =>
            {
                using (var proxy = ServiceFixture.Connect())
                {
                    var language = proxy.GetKodoLanguage();
                    proxy.SetKodoLanguage("no-such-language");
                    // An unknown culture name leaves the current language unchanged.
                    Assert.Equal(language, proxy.GetKodoLanguage());

                    // The in-memory Settings may be null after an earlier restore. It is filled
                    // from the proxy so its server can be cleared below.
                    if (Settings == null)
                        Settings = proxy.GetConfiguration();
                    Settings.KodoServer = null;
                    // With the server empty, the installer's address is taken and saved.
                    new ApiService().SetServerAddressFromInstalator(KodoServerFixture.Address);
                    Assert.Equal(KodoServerFixture.Address, proxy.GetConfiguration().KodoServer);
                }
            });
        }

        [Fact]
        public void Notifications_FileMessagesOfNestedBatchesAreSummarisedOnce_AndTheHistoryDropsItsOldestPastTheCap()
        {
            // A separate instance keeps this test's queue and history apart from the shared one
            // the service uses.
            var service = NotificationService.GetNotificationServiceForUnitTest();
            // Batches nest. Two Set calls need two Release calls before the batched file messages
            // are summarised.
            service.SetCumulativeFileHistoryNotification();
            service.SetCumulativeFileHistoryNotification();
            service.SendNotification(new KodoMessageNotification("a.txt", "m", KodoMessageType.Info, NotificationCategory.FileHistory, "/a.txt"));
            service.SendNotification(new KodoMessageNotification("b.txt", "m", KodoMessageType.Info, NotificationCategory.FileHistory, "/b.txt"));
            service.ReleaseCumulativeFileHistoryNotification();
            // After the first release the batch is still open one level deep, so nothing is queued
            // yet.
            Assert.Equal(0, service.GetCountNotificationInQueue());
            service.ReleaseCumulativeFileHistoryNotification();

            // The second release queues one summary for both files, while the file history keeps
            // both entries.
            Assert.Equal(1, service.GetCountNotificationInQueue());
            var summary = Assert.IsType<KodoMessageNotification>(service.GetNotification());
            // Picks the word form of "file" that the current culture uses for the count 2.
            var files = MessageFormatingHealper.GetWordFormByCurrentCulture(2, Resources.FileSingular, Resources.FilePlural1, Resources.FilePlural2);
            Assert.Equal(string.Format(Resources.KODOHasUpdatedFiles, 2, files), summary.Title);
            Assert.Equal(2, service.GetFilesHistoryList().Count);

            // 520 history messages push the history past its cap. The test only pins the length to
            // between 500 and 510, and the oldest entry, the summary, must be gone.
            for (var i = 0; i < 520; i++)
                service.SendNotification(new KodoMessageNotification("t" + i, "m", KodoMessageType.Info, NotificationCategory.KodoHistory));
            var history = service.GetKodoHistoryList();
            Assert.InRange(history.Count, 500, 510);
            Assert.DoesNotContain(history, h => h.Title == summary.Title);
            // The newest message survives trimming.
            Assert.Contains(history, h => h.Title == "t519");
        }

        [Fact]
        public void Notifications_BatchReleasedWhileAnotherThreadSendsAFileMessage_BothGoOn()
        {
            var service = NotificationService.GetNotificationServiceForUnitTest();
            var until = DateTime.Now.AddSeconds(3);
            // One task opens and closes one-level batches while another sends file messages
            // outside any batch, both for three seconds.
            var batches = Task.Run(() =>
            {
                for (var i = 0; DateTime.Now < until; i++)
                {
                    service.SetCumulativeFileHistoryNotification();
                    service.SendNotification(new KodoMessageNotification("b" + i, "m", KodoMessageType.Info, NotificationCategory.FileHistory, "/b" + i));
                    service.ReleaseCumulativeFileHistoryNotification();
                }
            });
            var files = Task.Run(() =>
            {
                for (var i = 0; DateTime.Now < until; i++)
                    service.SendNotification(new KodoMessageNotification("f" + i, "m", KodoMessageType.Info, NotificationCategory.FileHistory, "/f" + i));
            });

            // Both tasks must end within 30 seconds. A deadlock between releasing a batch and
            // sending would fail here.
            Assert.True(Task.WaitAll(new[] { batches, files }, 30000));
        }

        [Fact]
        public void Notifications_ReadWhileAnotherThreadSends_AreEachReadOnce()
        {
            var service = NotificationService.GetNotificationServiceForUnitTest();
            var sender = Task.Run(() =>
            {
                // 200000 notifications are sent from another thread while this thread reads them.
                for (var i = 0; i < 200000; i++)
                    service.SendNotification(new Notification(NotificationType.BackupStarted, NotificationCategory.None));
            });
            var read = 0;
            var until = DateTime.Now.AddSeconds(30);
            // Read as the client's Next reads them: only while some are queued (an empty queue would wait a minute).
            while (read < 200000 && DateTime.Now < until)
            {
                // The count is checked first, as in Next, so a read never blocks on an empty
                // queue.
                if (service.GetCountNotificationInQueue() > 0 && service.GetNotification() != null)
                    read++;
            }

            Assert.True(sender.Wait(30000));
            // Every notification was read exactly once, and the queue is empty when both sides
            // finish.
            Assert.Equal(200000, read);
            Assert.Equal(0, service.GetCountNotificationInQueue());
        }

        [Fact]
        public void Notifications_HistoryReadWhileAnotherThreadAddsAndTrimsIt_IsReadWhole()
        {
            var service = NotificationService.GetNotificationServiceForUnitTest();
            var until = DateTime.Now.AddSeconds(3);
            var sender = Task.Run(() =>
            {
                // Sending KodoHistory messages for three seconds keeps adding to the history and
                // trimming it past its cap.
                for (var i = 0; DateTime.Now < until; i++)
                    service.SendNotification(new KodoMessageNotification("t" + i, "m", KodoMessageType.Info, NotificationCategory.KodoHistory));
            });

            while (!sender.IsCompleted)
                Assert.DoesNotContain(null, service.GetKodoHistoryList());
            sender.Wait();
        }
    }
}
