/*
 * Exposes the background service's operations to a local client over a named-pipe WCF endpoint.
 * These cover login and deployment, settings storage, encryption changes, tags, device and user
 * lookups, and browsing and restoring backups from TSM nodes and the Kodo server. Most methods
 * build a short-lived REST or TSM helper from the shared GlobalService.Settings, call it, and turn
 * exceptions into an empty, null or -1 result after logging. Most methods that change settings
 * take the settings lock, change GlobalService.Settings, save it through a ConfigurationService
 * over a new UnitOfWork, and replace the global with the saved copy. ConfigurationChanged is then
 * raised. Open must run before clients can connect, and the host reacts to logout, stop and pause
 * requests through delegate fields it assigns.
 */
namespace Tallatix.Kodo.Core.Services.Api
{
    #region using

    using Domain;
    using Dto;
    using Enums;
    using Infrastructure;
    using Infrastructure.Configuration;
    using Infrastructure.DTO;
    using Infrastructure.Helpers;
    using Infrastructure.Networking;
    using Infrastructure.Rest;
    using Model;
    using Model.Configuration;
    using Model.Storage;
    using Properties;
    using Remote;
    using Remote.Requests;
    using Remote.Responses;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Runtime.ExceptionServices;
    using System.ServiceModel;
    using System.Threading;
    using Tsm;
    #endregion

    /// <summary>
    /// One instance, the object passed to ServiceHost in Open, serves every client call. Calls may
    /// run at the same time on several threads and are not marshalled to any synchronization
    /// context, so most writers of GlobalService.Settings below work inside the settings lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ApiService : LogService, IApiService, IDisposable
    {
        private static readonly object _notificationLocker = new object();

        /// <summary>
        /// Host-supplied callbacks: Logout, StopService, PausingSendingFor and UnPausingSending
        /// invoke them and do nothing while they are unassigned. Because they are plain fields
        /// rather than events, assigning one replaces any earlier handler instead of adding to it.
        /// </summary>
        public Action OnLogout;

        public Action OnStopService;

        /// <summary>
        /// Receives the pause length in milliseconds exactly as passed to PausingSendingFor.
        /// </summary>
        public Action<int> PauseSending;

        public Action UnPauseSending;

        /// <summary>
        /// Assigned only in Open and aborted in Dispose, so Dispose needs Open to have run first;
        /// until then the field is null.
        /// </summary>
        private ServiceHost _serviceHost;

        public ApiService()
        {
        }

        /// <summary>
        /// Raised through NotifyConfigurationChanged after settings are saved, and invoked directly
        /// by SetKodoLanguage.
        /// </summary>
        public event Action ConfigurationChanged;

        /// <summary>
        /// Returns the tag the server created, or null. A null input, an exception or a null reply
        /// all end with an error notification in the Kodo history; a null input produces that
        /// notification with an empty tag name.
        /// </summary>
        public TagDTO AddNewTag(TagDTO newTag)
        {
            string currentTagName = "";
            TagDTO tagDto = null;
            try
            {
                if (newTag != null)
                {
                    currentTagName = newTag.Name;
                    // A new REST helper is built per call from the current KodoServer value, so an
                    // address changed through ChangeServer applies from the next call on.
                    var tagRestService = new TagRestService(GlobalService.Settings.KodoServer);
                    tagDto = tagRestService.AddNewTag(newTag);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AddNewTag error: {name}", currentTagName);
            }
            if (tagDto == null)
            {
                // The notification is sent whenever no tag came back, whether the cause was a null
                // argument, an exception or an empty server reply.
                NotificationService.Instance.SendNotification(new KodoMessageNotification(currentTagName, Resources.AddingNewTagFailed, KodoMessageType.Error, NotificationCategory.KodoHistory));
            }
            return tagDto;
        }

        /// <summary>
        /// Cancels in a fixed order: the TSM restore first, then the Kodo server restore. Both
        /// share one try block, so an exception from the TSM side skips the server cancel and is
        /// only logged.
        /// </summary>
        public void CancelRestoring()
        {
            try
            {
                using (var tsmRestoreService = new TsmRestoreService())
                {
                    tsmRestoreService.CancelRestoring();
                }
                using (var restoreRestService = new RestoreRestService(GlobalService.Settings.KodoServer))
                {
                    restoreRestService.CancelRestoring();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cancel Restoring exception:");
            }
        }

        /// <summary>
        /// Both passwords arrive encrypted and are decrypted to plain text before the try block, so
        /// a decryption failure reaches the caller instead of becoming UnexpectedError. The plain
        /// values are re-encrypted with the server's public key and sent as a change request. On
        /// success the still-encrypted newPassword is stored in settings and saved.
        /// </summary>
        public SetEncryptionSettingsResult ChangeEncryptionPassword(string newPassword, string oldPassword)
        {
            var result = new SetEncryptionSettingsResult();
            var oldPassNoEncr = Encryption.ToInsecureString(Encryption.DecryptString(oldPassword));
            var newPassNoEncr = Encryption.ToInsecureString(Encryption.DecryptString(newPassword));
            try
            {
                // CheckEncryptionSetting returns null to mean "continue"; any non-null value is a
                // finished error result and is passed back unchanged.
                var response = CheckEncryptionSetting();
                if (response != null)
                    return response;

                using (var unitOfWork = new UnitOfWork())
                {
                    var backupRest = new BackupRESTService(GlobalService.Settings.KodoServer);
                    var configurationService = new ConfigurationService(unitOfWork);
                    lock (GlobalService.GetSettingsLocker())
                    {
                        // Fetching the key, calling the server and writing settings all happen in
                        // one critical section, so other code taking the settings lock cannot
                        // change settings in between.
                        var pKey = backupRest.GetPublicKey();
                        var newPassSend = CryptographyHelper.EncryptPasword(pKey, newPassNoEncr);
                        var oldPassSend = CryptographyHelper.EncryptPasword(pKey, oldPassNoEncr);

                        var changePasswordResponse = backupRest.ChangeEncryptionPassword(oldPassSend, newPassSend,
                            GlobalService.Settings.DeviceGuid);

                        // Any non-null reply counts as a rejection and maps to IncorrectPassword;
                        // a null reply means the server accepted the change.
                        if (changePasswordResponse != null)
                            return PrepareErrorResult("Incorrect encryption Password ", changePasswordResponse,
                                EncryptionSettingsResult.IncorrectPassword, Resources.IncorrectEncryptionPassword);

                        // The stored value is the encrypted form received from the client; the
                        // plain text was only used to build the server request.
                        GlobalService.Settings.EncryptionSettings.EncryptionPassword = newPassword;
                        // SaveSettings returns the stored copy, and the global is replaced with it
                        // so later readers see what was persisted.
                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                        NotifyConfigurationChanged();
                        result.ResultTyp = EncryptionSettingsResult.OK;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ChangeEncryptionPassword exception: ");
                SendLogs();
            }
            // Reached only after an exception, because every path inside the try block returns.
            result.ResultTyp = EncryptionSettingsResult.UnexpectedError;
            return result;
        }

        /// <summary>
        /// server must not be null, since Equals is called on it. The compare is ordinal and
        /// case-sensitive, so "host1" and "HOST1" count as a change. When the address already
        /// matches, nothing is saved and no event is raised.
        /// </summary>
        public void ChangeServer(string server)
        {
            using (var unitOfWork = new UnitOfWork())
            {
                if (!server.Equals(GlobalService.Settings.KodoServer))
                {
                    lock (GlobalService.GetSettingsLocker())
                    {
                        var configurationService = new ConfigurationService(unitOfWork);

                        GlobalService.Settings.KodoServer = server;
                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                    }
                    // Raised after the lock is released, so handlers run without this thread
                    // holding the settings lock.
                    NotifyConfigurationChanged();
                }
            }
        }

        /// <summary>
        /// Configures the device from a deployment token while holding the settings lock. Settings
        /// are reloaded from storage or started empty, the token is padded and validated, and the
        /// server address and token are taken from it. When the token names a user, the deployment
        /// is confirmed with the server, TSM and client credentials are copied from the reply, a
        /// login runs, and the TSM addresses, ports and SSL certificate are updated. Everything is
        /// saved at the end and ConfigurationChanged is raised.
        /// </summary>
        public DeploymentResponse ConfigureApplicationWithToken(string token, string osUserName)
        {
            var returnModel = new DeploymentResponse();
            lock (GlobalService.GetSettingsLocker())
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    // Replaces the in-memory settings with the stored ones, dropping any unsaved
                    // in-memory changes, before the token is applied.
                    GlobalService.Settings = configurationService.GetSettings();
                    if (GlobalService.Settings == null)
                    {
                        GlobalService.Settings = new Settings();
                        Log.Information("Application is configured with the token.");
                    }
                }
                // Padding happens before validation, so the padded form is both what the processor
                // checks and what Settings.Token later holds.
                token = EncodingHelper.PaddingToken(token);

                IDeploymentTokenProcessor tokenProcessor = new DeploymentTokenProcessor(token);

                // Returns before anything is saved; at this point the settings only hold the
                // values reloaded from storage.
                if (!tokenProcessor.IsTokenValid())
                {
                    returnModel.IsDeploymentSucceeded = false;
                    returnModel.Details = "Invalid deployment token provided.";
                    return returnModel;
                }

                // From here on, in-memory settings change before the server confirms. The early
                // returns that follow leave these changes in memory without saving them.
                GlobalService.Settings.KodoServer = tokenProcessor.GetKodoServerToken();
                GlobalService.Settings.Token = token;
                var hostNameIsChanged = false;
                var hostName = tokenProcessor.GetUserNameFromToken();
                // When the token carries no user name, the whole server exchange is skipped, yet
                // the method still saves the new server address and reports success.
                if (!string.IsNullOrEmpty(hostName))
                {
                    GlobalService.Settings.UserName = hostName;
                    var deploymentService = new DeploymentService(GlobalService.Settings.KodoServer);

                    var response = deploymentService.ConfirmDeployment(token);
                    // A missing reply or reply body is reported as an installation error and sends
                    // logs. A reply with a non-OK code instead returns the server's own details
                    // and sends no logs.
                    if (response == null || response.Content == null)
                    {
                        returnModel.IsDeploymentSucceeded = false;
                        returnModel.Details = "Installation Error.";
                        SendLogs();
                        return returnModel;
                    }

                    if (response.ErrorCode != KodoErrorCodes.OK)
                    {
                        returnModel.IsDeploymentSucceeded = false;
                        returnModel.Details = response.Content.Details;
                        return returnModel;
                    }

                    // An empty TSM address in the reply keeps the existing Server value, while
                    // node name, password and client credentials are always overwritten.
                    if (!string.IsNullOrEmpty(response.Content.TsmServerAddress))
                        GlobalService.Settings.Server = response.Content.TsmServerAddress;

                    GlobalService.Settings.NodeName = response.Content.TsmNodeName;
                    // The TSM password is kept as a SecureString in settings rather than as plain
                    // text.
                    GlobalService.Settings.SecurePassword = Encryption.ToSecureString(response.Content.TsmPassword);

                    GlobalService.Settings.ClientId = response.Content.ClientId;
                    GlobalService.Settings.ClientSecret = response.Content.ClientSecret;

                    GlobalService.Settings.UserGuid = response.Content.UserGuid;

                    var loginService = new LoginService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);

                    loginService.UnregistryAuthorizedFailure();
                    loginService.RegistryAuthorizedFailure();

                    // The login result is used further on only when an OS user name was passed.
                    var responseLogin = loginService.Login();
                    var connectionSettingsHelper = new ConnectionSettingsHelper(GlobalService.Settings, response.Content);
                    // Both address checks run before either branch below changes Port or the
                    // certificate timestamp, so both decisions see the values as they were before
                    // this call.
                    hostNameIsChanged = connectionSettingsHelper.IsSSLAdressNeedUpdate();

                    var isNoSSLAdressChanged = connectionSettingsHelper.IsNoSSLAdressNeedUpdate();

                    if (hostNameIsChanged)
                    {
                        var needSendSSLEvent = false;

                        // The certificate is added only when its timestamp differs from the stored
                        // one. The new timestamp and SSL port are stored only when AddSSLCertToDB
                        // returns true, so an unsuccessful add keeps the old port and timestamp.
                        if (response.Content.TsmSslCertTs != GlobalService.Settings.TsmSslCertTs)
                        {
                            needSendSSLEvent = connectionSettingsHelper.AddSSLCertToDB();
                        }

                        if (needSendSSLEvent)
                        {
                            GlobalService.Settings.TsmSslCertTs = response.Content.TsmSslCertTs;
                            // Value throws InvalidOperationException when the reply has no SSL
                            // port; this method has no try block, so that exception reaches the
                            // caller.
                            GlobalService.Settings.Port = response.Content.TsmSslPort.Value;
                        }
                    }

                    // Runs after the SSL branch, so when both checks are true the plain TSM port
                    // wins and the certificate timestamp is cleared. For example, the SSL branch
                    // first sets Port to TsmSslPort, and then this block overwrites it with
                    // TsmPort.
                    if (isNoSSLAdressChanged)
                    {
                        GlobalService.Settings.Port = response.Content.TsmPort.Value;
                        GlobalService.Settings.TsmSslCertTs = null;
                    }

                    if (!string.IsNullOrEmpty(osUserName))
                    {
                        // save configuration
                        GlobalService.Settings.OsUsername = osUserName;
                        UserProfileHelper.Instance.SetUserName(osUserName);

                        // User, full name and device GUIDs from the login replace the deployment
                        // values only when the login came back OK with a body.
                        if (responseLogin != null && responseLogin.ErrorCode == KodoErrorCodes.OK && responseLogin.Content != null)
                        {
                            GlobalService.Settings.UserGuid = responseLogin.Content.UserGuid;
                            GlobalService.Settings.UserFullName = responseLogin.Content.UserFullName;
                            GlobalService.Settings.DeviceGuid = responseLogin.Content.DeviceGuid;
                        }
                    }
                }

                // save configuration
                GlobalService.Settings.Token = null;
                GlobalService.Settings.RememberPassword = true;
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                }

            }

            // Raised outside the settings lock and only on the success path; none of the early
            // returns raise it.
            NotifyConfigurationChanged();

            returnModel.IsDeploymentSucceeded = true;
            return returnModel;
        }

        /// <summary>
        /// Deletes the update version file; a failure is logged and not reported to the caller.
        /// </summary>
        public void ConfirmActualization()
        {
            try
            {
                UpdateService.DeleteVersionFile();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConfirmActualization error:");
            }
        }

        /// <summary>
        /// A null reply counts as success, as does an OK code. Any other code, an exception or a
        /// null tag gives false plus an error notification naming the tag, or an empty name for a
        /// null tag. For example, a reply carrying an error code returns false and raises a
        /// TagDeletionFailed notification.
        /// </summary>
        public bool DeleteTag(TagDTO tagToDelete)
        {
            string currentTagName = "";

            bool tagWasDeleted = false;
            try
            {
                if (tagToDelete != null)
                {
                    currentTagName = tagToDelete.Name;
                    var tagRestService = new TagRestService(GlobalService.Settings.KodoServer);
                    var response = tagRestService.DeleteTag(tagToDelete.Guid);
                    if (response == null || (response != null && response.ErrorCode == KodoErrorCodes.OK))
                    {
                        tagWasDeleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DeleteTag error: {name}", currentTagName);
            }
            if (!tagWasDeleted)
            {
                NotificationService.Instance.SendNotification(new KodoMessageNotification(currentTagName, Resources.TagDeletionFailed, KodoMessageType.Error, NotificationCategory.KodoHistory));
            }

            return tagWasDeleted;
        }
        /// <summary>
        /// Abort ends the host at once instead of closing it gracefully, so calls still in progress
        /// are cut off.
        /// </summary>
        public void Dispose()
        {
            _serviceHost.Abort();
        }

        /// <summary>
        /// Must be called inside a WCF operation on a duplex channel. The callback channel is read
        /// before the try block, so a failure there reaches the caller. Each data block reported by
        /// the REST helper is forwarded to the client's DataRestored as it arrives. Any exception
        /// during the download is swallowed and gives -1; otherwise the helper's return value is
        /// passed through.
        /// </summary>
        public long DownloadMobileEncryptedFile(RestoreObject restoreObject, string restorePath)
        {
            var clientCallBack = OperationContext.Current.GetCallbackChannel<IRestoreServiceCallback>();
            try
            {
                var restoreRestService = new RestoreRestService(GlobalService.Settings.KodoServer);
               return restoreRestService.DownloadMobileEncryptedFile(restoreObject, restorePath, (data) =>
                {
                    clientCallBack.DataRestored(data);
                });
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Follows the same flow as DownloadMobileEncryptedFile but uses the unencrypted download
        /// call; failures give -1.
        /// </summary>
        public long DownloadMobileFile(RestoreObject restoreObject, string restorePath)
        {
            var clientCallBack = OperationContext.Current.GetCallbackChannel<IRestoreServiceCallback>();
            try
            {
                var restoreRestService = new RestoreRestService(GlobalService.Settings.KodoServer);
                return restoreRestService.DownloadMobileFile(restoreObject, restorePath, (data) =>
               {
                   clientCallBack.DataRestored(data);
               });
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Delegates to UpdateService with no try block, so exceptions reach the caller.
        /// </summary>
        public bool DownloadPackage(string version, string destinationPath, bool forceInstallation)
        {
            var updateService = new UpdateService();
            return updateService.DownloadPackage(version, destinationPath, forceInstallation);
        }


        /// <summary>
        /// Replaces the tags of one protected object with tagList and returns the server's updated
        /// details, or null. A null result raises an error notification in the file history, not in
        /// the Kodo history used by the tag methods.
        /// </summary>
        public ProtectedObjectDetails EditProtectedObjectTag(ProtectedObjectDetails file, TagsGuidList tagList)
        {
            ProtectedObjectDetails editTag = null;
            try
            {
                var tagRestService = new TagRestService(GlobalService.Settings.KodoServer);
                editTag = tagRestService.EditProtectedObjectTags(file.Guid, tagList);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EditProtectedObjectTag error: ");
            }
            if (editTag == null)
            {
                NotificationService.Instance.SendNotification(new KodoMessageNotification(file.Name, Resources.FileTagUpdateFailed, KodoMessageType.Error, NotificationCategory.FileHistory));
            }
            return editTag;
        }

        /// <summary>
        /// The tag is converted with ToTagEditDTO and sent against its Guid. Null input, exceptions
        /// and null replies are handled as in AddNewTag, with a TagEditionFailed notification.
        /// </summary>
        public TagDTO EditTag(TagDTO newTag)
        {
            string currentTagName = "";
            TagDTO tagDto = null;
            try
            {
                if (newTag != null)
                {
                    currentTagName = newTag.Name;
                    var tagRestService = new TagRestService(GlobalService.Settings.KodoServer);
                    tagDto = tagRestService.EditTag(newTag.Guid, newTag.ToTagEditDTO());
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EditTag error: {name}", currentTagName);
            }
            if (tagDto == null)
            {
                NotificationService.Instance.SendNotification(new KodoMessageNotification(currentTagName, Resources.TagEditionFailed, KodoMessageType.Error, NotificationCategory.KodoHistory));
            }
            return tagDto;
        }

        /// <summary>
        /// Returns an empty list when no client credentials are stored. Otherwise the list comes
        /// from DevicesService for the stored user GUID, and exceptions reach the caller.
        /// </summary>
        public List<DeviceListRecordForDevice> GetAllDevice()
        {
            Log.Information("Get all device server:" + GlobalService.Settings.KodoServer + ", clientId: " + GlobalService.Settings.ClientId);
            List<DeviceListRecordForDevice> result = new List<DeviceListRecordForDevice>();
            if (GlobalService.Settings == null || string.IsNullOrEmpty(GlobalService.Settings.ClientId) || string.IsNullOrEmpty(GlobalService.Settings.ClientSecret))
            {
                return result;
            }
            var deviceService = new DevicesService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
            result = deviceService.GetAllDevice(GlobalService.Settings.UserGuid);
            return result;
        }


        /// <summary>
        /// Lists objects through TsmListService with its default connection; any exception gives an
        /// empty list without being logged.
        /// </summary>
        public List<TsmObjectDto> GetAllObjectsFromRemoteStorage()
        {
            try
            {
                using (var tsmService = new TsmListService())
                {
                    return tsmService.GetAllObjectsFromRemoteStorage();
                }
            }
            catch
            {
                return new List<TsmObjectDto>();
            }
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch block also receive corrupted-state
        /// exceptions such as access violations, which would otherwise skip catch (Exception). The
        /// same attribute is on each workstation-level TSM method here.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public List<TsmObjectDto> GetAllObjectsFromRemoteStorageForWorkstation(Workstation workstation)
        {
            // The listing uses the given workstation's node name and password against the TSM
            // server stored in settings. The result is empty when the workstation is null or the
            // listing fails.
            var result = new List<TsmObjectDto>();
            try
            {
                if (workstation != null)
                {
                    using (var tsmListService = new TsmListService())
                    {
                        result.AddRange(tsmListService.GetAllObjectsFromRemoteStorage(GlobalService.Settings.Server, workstation.TsmNodeName, workstation.TsmNodePassword));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetAllObjectsFromRemoteStorageForWorkstation error:");
            }

            return result;
        }

        /// <summary>
        /// No try block, so failures reach the caller.
        /// </summary>
        public List<TagDTO> GetAllTags()
        {
            var tagRestService = new TagRestService(GlobalService.Settings.KodoServer);
            return tagRestService.GetTagList();
        }

        /// <summary>
        /// Lists versions for one object on this device's node; any exception gives an empty list
        /// without logging.
        /// </summary>
        public IList<TsmObjectDto> GetAvailableBackupVersions(TsmObjectDto tsmObjectDto)
        {
            try
            {
                using (var tsmService = new TsmListService())
                {
                    return tsmService.GetAvailableBackupVersions(tsmObjectDto);
                }
            }
            catch
            {
                return new List<TsmObjectDto>();
            }
        }

        /// <summary>
        /// Lists versions for one object on another workstation's node, passing showDeletedFile
        /// through. A null workstation throws inside the try block and also yields an empty list.
        /// </summary>
        public IList<TsmObjectDto> GetAvailableBackupVersionsFromWorkStation(TsmObjectDto tsmObjectDto,
            Workstation workstation, bool showDeletedFile)
        {
            try
            {
                using (var tsmService = new TsmListService())
                {
                    return tsmService.GetAvailableBackupVersions(tsmObjectDto, GlobalService.Settings.Server, workstation.TsmNodeName, workstation.TsmNodePassword, showDeletedFile);
                }
            }
            catch
            {
                return new List<TsmObjectDto>();
            }
        }

        /// <summary>
        /// The REST helper is disposed after the call, and exceptions reach the caller.
        /// </summary>
        public List<Element> GetBackupedFileVersions(string deviceGuid, string path)
        {
            using (var backupRestService = new BackupRESTService(GlobalService.Settings.KodoServer))
            {
                return backupRestService.GetBackupedFileVersions(deviceGuid, path);
            }
        }

        /// <summary>
        /// Reloads client settings from storage on every call while holding the client-settings
        /// lock, and replaces GlobalService.ClientSettings with them. A new default object is used
        /// when nothing is stored, so this method never leaves the global null.
        /// </summary>
        public ClientSettings GetClientSettings()
        {
            lock (GlobalService.GetClientSettingsLocker())
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    GlobalService.ClientSettings = configurationService.GetClientSettings();
                    if (GlobalService.ClientSettings == null)
                    {
                        GlobalService.ClientSettings = new ClientSettings();
                    }
                    return GlobalService.ClientSettings;
                }
            }
        }

        /// <summary>
        /// Reads a fresh copy from storage without touching GlobalService.Settings and never
        /// returns null. Login and KerberosLogin use it to seed a missing global.
        /// </summary>
        public Settings GetConfiguration()
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var configurationService = new ConfigurationService(unitOfWork);
                var settings = configurationService.GetSettings();
                if (settings == null)
                {
                    settings = new Settings();
                }
                return settings;
            }
        }

        /// <summary>
        /// Returns an empty string when settings are not loaded; otherwise returns DeviceGuid as
        /// stored, which may itself be null.
        /// </summary>
        public string GetCurrentDeviceGuid()
        {
            string deviceGuid = "";
            if (GlobalService.Settings != null)
            {
                deviceGuid = GlobalService.Settings.DeviceGuid;
            }
            return deviceGuid;
        }

        /// <summary>
        /// Returns an empty string when settings are missing or UserGuid is empty.
        /// </summary>
        public string GetCurrentUserGuid()
        {
            string userGuid = "";
            try
            {
                if (GlobalService.Settings != null && !string.IsNullOrEmpty(GlobalService.Settings.UserGuid))
                    return GlobalService.Settings.UserGuid;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetCurrentUserGuid:");
                SendLogs();
            }
            return userGuid;
        }

        /// <summary>
        /// Uses the stored settings rather than the global ones. The login and the storage stats
        /// are both fetched before the login reply is checked. A failed login gives an empty DTO;
        /// otherwise policy fields come from the login reply and usage figures from the stats.
        /// </summary>
        public ApplicationOverviewDto GetDeviceStorageInfo()
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var configurationService = new ConfigurationService(unitOfWork);
                var settings = configurationService.GetSettings();
                if (settings == null || string.IsNullOrEmpty(settings.ClientId) || string.IsNullOrEmpty(settings.ClientSecret))
                {
                    return new ApplicationOverviewDto();
                }
                var devicesService = new DevicesService(settings.KodoServer, settings.ClientId, settings.ClientSecret);
                var responseLogin = devicesService.Login();
                var stats = devicesService.GetDeviceStorageStats();
                if (responseLogin == null || responseLogin.ErrorCode != KodoErrorCodes.OK || responseLogin.Content == null)
                {
                    return new ApplicationOverviewDto();
                }

                return new ApplicationOverviewDto
                {
                    PolicyName = responseLogin.Content.ExcludePolicy.Name,
                    DeviceAlias = responseLogin.Content.DeviceAlias,
                    DeviceGuid = responseLogin.Content.DeviceGuid,
                    CanUserModifyPolicy = responseLogin.Content.ExcludePolicy.PolicyModificationAllowed,
                    TotalDataQuota = responseLogin.Content.ExcludePolicy.TotalDataQuota,
                    TotalDataQuotaExceeded = responseLogin.Content.ExcludePolicy.TotalDataQuotaExceeded,
                    TotalDataWarningThreshold = responseLogin.Content.ExcludePolicy.TotalDataWarningThreshold,
                    TotalDataWarningThresholdExceeded = responseLogin.Content.ExcludePolicy.TotalDataWarningThresholdExceeded,
                    //Device StorageUseInfo
                    TotalDataDedup = stats.TotalDataDedup,
                    TotalData = stats.TotalData,
                    TotalFiles = stats.TotalFiles,
                    ActiveFiles = stats.ActiveFiles
                };
            }
        }

        /// <summary>
        /// Lists one directory level at PointInTime on the given workstation's node. The result is
        /// empty when the workstation is null or the listing fails.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public List<TsmObjectDto> GetDirectoryFromWorkstation(string fileSpace, string hl, DateTime PointInTime,
            Workstation workstation,bool showDeletedFile)
        {
            var result = new List<TsmObjectDto>();
            try
            {
                if (workstation != null)
                {
                    using (TsmListService tsmListService = new TsmListService())
                    {
                        List<TsmObjectDto> dtos = tsmListService.GetDirectoryFromWorkstation(fileSpace, hl, PointInTime, GlobalService.Settings.Server, workstation.TsmNodeName, workstation.TsmNodePassword, showDeletedFile);
                        result.AddRange(dtos);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("GetDirectoryFromWorkstation error: ", ex);
            }
            return result;
        }

        /// <summary>
        /// Read-only lookup through a short-lived unit of work; exceptions reach the caller.
        /// </summary>
        public List<EmailClientType> GetEmailClientTypes()
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var configurationService = new ConfigurationService(unitOfWork);

                return configurationService.GetEmailClientTypes();
            }
        }

        public List<FileExtension> GetFileExtensions()
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var configurationService = new ConfigurationService(unitOfWork);

                return configurationService.GetAllFileExtensions();
            }
        }

        /// <summary>
        /// Returns one page of files under fileSpace and hl at pointInTime; pageSize and pageNumber
        /// pass through unchanged. A null page from the service keeps the empty list, so this
        /// method does not return null.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public List<TsmObjectDto> GetFileFromWorkstation(string fileSpace, string hl, DateTime pointInTime,
            Workstation workstation, bool showDeletedFile, int pageSize, int pageNumber)
        {
            var result = new List<TsmObjectDto>();
            try
            {
                if (workstation != null)
                {
                    using (TsmListService tsmListService = new TsmListService())
                    {
                        var files = tsmListService.GetFileFromWorkstation(fileSpace, hl, pointInTime, GlobalService.Settings.Server, workstation.TsmNodeName, workstation.TsmNodePassword, showDeletedFile, pageSize, pageNumber);
                        if (files != null)
                        result =files;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetFileFromWorkstation error:");
            }
            return result;
        }

        /// <summary>
        /// No try block, so failures reach the caller.
        /// </summary>
        public List<Element> GetFilesfromNamespace(string deviceGuid, string Namespace, string path, DateTime pointInTime)
        {
            var backupRestService = new BackupRESTService(GlobalService.Settings.KodoServer);
            return backupRestService.GetFilesfromNamespace(deviceGuid, Namespace, path, pointInTime);
        }

        public List<NotificationHistory> GetFilesHistoryList()
        {
            return NotificationService.Instance.GetFilesHistoryList();
        }

        public List<Element> GetFilesList(string deviceGuid, string path, DateTime pointInTime, bool includesubdirs)
        {
            var backupRestService = new BackupRESTService(GlobalService.Settings.KodoServer);
            return backupRestService.GetFilesList(deviceGuid, path, pointInTime, includesubdirs);
        }

        /// <summary>
        /// Logs the server and node before the call and the file spaces after it; a null list from
        /// the service becomes an empty one.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public List<string> GetFileSpacesForWorkstation(Workstation workstation)
        {
            List<string> result = new List<string>();
            try
            {
                if (workstation != null)
                {
                    using (TsmListService tsmListService = new TsmListService())
                    {
                        Log.Information("GetFileSpacesForWorkstation: Server: " + GlobalService.Settings.Server + ", TsmNodeName: " + workstation.TsmNodeName);
                        var fileSpace = tsmListService.GetFileSpaces(GlobalService.Settings.Server, workstation.TsmNodeName, workstation.TsmNodePassword);
                        Log.Information("GetFileSpacesForWorkstation get fileSpace:{@fs}", fileSpace);
                        if (fileSpace != null)
                            result.AddRange(fileSpace);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetFileSpacesForWorkstation error:");
            }
            return result;
        }

        public List<NotificationHistory> GetKodoHistoryList()
        {
            return NotificationService.Instance.GetKodoHistoryList();
        }

        /// <summary>
        /// Returns an empty string when settings are missing or no language is stored.
        /// </summary>
        public string GetKodoLanguage()
        {
            var result = string.Empty;
            try
            {
                if (GlobalService.Settings != null && !string.IsNullOrEmpty(GlobalService.Settings.Language))
                {
                    result = GlobalService.Settings.Language;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetKodoLanguage error:");
            }
            return result;
        }

        /// <summary>
        /// Returns null when settings are not loaded.
        /// </summary>
        public DateTime? GetLastBackupDone()
        {
            if (GlobalService.Settings != null)
            {
                return GlobalService.Settings.LastBackupDone;
            }
            return null;
        }

        /// <summary>
        /// Queries TSM with the given host and credentials only when the device does not use the
        /// Kodo API; with the API an empty list is returned. Settings must be loaded, because
        /// UseKodoAPI is read without a null check.
        /// </summary>
        public List<string> GetMgmtClasses(string host, string username, string password)
        {
            if (!GlobalService.Settings.UseKodoAPI)
            {
                using (var tsmListService = new TsmListService(host, username, password))
                {
                    return tsmListService.GetMgmtClasses();
                }
            }
            else
            {
                return new List<string>();
            }
        }

        public Notification GetNotification()
        {
            return NotificationService.Instance.GetNotification();
        }

        /// <summary>
        /// Returns an empty string only when settings are missing; a stored null user name is
        /// returned as null.
        /// </summary>
        public string GetOSUserName()
        {
            var result = "";
            try
            {
                if (GlobalService.Settings != null)
                {
                    result = GlobalService.Settings.OsUsername;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "API GetOSUserName error:");
            }
            return result;
        }

        /// <summary>
        /// Returns the policy only for an OK reply that has content; any other reply or any
        /// exception gives null.
        /// </summary>
        public PasswordPolicyResult GetPasswordPolicy(string server, string userName)
        {
            PasswordPolicyResult result = null;
            try
            {
                using (var userService = new UserService(server))
                {
                    var response = userService.GetPasswordPolicy(userName);
                    if (response.ErrorCode == KodoErrorCodes.OK && response.Content != null)
                    {
                        result = response.Content;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetPasswordPolicy exception:");
            }
            return result;
        }

        /// <summary>
        /// Returns null when the lookup throws; the exception is logged.
        /// </summary>
        public List<ProtectedObjectVersionDetails> GetProtectedObjectVersions(string guid)
        {
            List<ProtectedObjectVersionDetails> protectedObjectVersionDetails = null;
            try
            {
                using (IProtectedObjectsService protectedObjectsService = new ProtectedObjectsService(GlobalService.Settings.KodoServer))
                {
                    protectedObjectVersionDetails = protectedObjectsService.GetProtectedObjectVersions(guid);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetProtectedObjectVersions threw an exception");
            }

            return protectedObjectVersionDetails;
        }

        /// <summary>
        /// Returns the shared protection state directly, without locking.
        /// </summary>
        public ProtectionState GetProtectedState()
        {
            return GlobalService.CurrentProtectionState;
        }

        /// <summary>
        /// Returns null when the lookup throws; the exception is logged.
        /// </summary>
        public byte[] GetUserPhoto(string guid)
        {
            try
            {
                var userService = new UserService(GlobalService.Settings.KodoServer);
                return userService.GetUserPhoto(guid);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetUserPhoto error:");
            }
            return null;
        }

        public TallatixUserDetailsForUser GetUserProfile()
        {
            try
            {
                var userService = new UserService(GlobalService.Settings.KodoServer);
                return userService.GetUserProfile(GlobalService.Settings.UserGuid);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetUserProfile error:");
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list when the lookup throws.
        /// </summary>
        public List<TallatixUserListRecordForDevice> GetUsers()
        {
            List<TallatixUserListRecordForDevice> users = new List<TallatixUserListRecordForDevice>();
            try
            {
                var userService = new UserService(GlobalService.Settings.KodoServer);
                users = userService.GetAllUser();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetUsers exception:");
            }
            return users;
        }

        /// <summary>
        /// All workstations returned by the server are flagged as external. This machine is then
        /// inserted at index 0 as the one non-external entry, using the stored node name and
        /// password. For example, two server entries give three results with the local machine
        /// first. With no settings, an empty list is returned without the local entry.
        /// </summary>
        public List<Workstation> GetWorkstations()
        {

            if (GlobalService.Settings == null)
            {
                return new List<Workstation>();
            }
            var deviceService = new DevicesService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
            var workstations = deviceService.GetWorkstationsDetails();
            workstations.ForEach((x) => { x.IsExternalDevice = true; });

            workstations.Insert(0, new Workstation
            {
                WorkstationName = Environment.MachineName,
                WorkstationGuid = GlobalService.Settings.DeviceGuid,
                TsmNodeName = GlobalService.Settings.NodeName,
                TsmNodePassword = GlobalService.Settings.GetPassword(),
                IsExternalDevice = false
            });

            return workstations;
        }

        public bool IsAuthenticated(string host, string username, string password)
        {
            return TsmSessionProvider.Instance.IsAuthenticated(host, username, password);
        }

        /// <summary>
        /// Reads the stored settings on every call and returns false when none exist.
        /// </summary>
        public bool IsDirectoryIncluded(string directoryName)
        {

            using (var unitOfWork = new UnitOfWork())
            {
                var configurationService = new ConfigurationService(unitOfWork);
                var settings = configurationService.GetSettings();
                if (settings == null)
                {
                    return false;
                }
                return settings.IsDirectoryIncluded(directoryName);
            }
        }

        /// <summary>
        /// When loaded settings lack encryption settings, they are filled from a login and saved
        /// without taking the settings lock. IsValid becomes true only in the final block. A
        /// missing global, a failed login or an exception therefore leaves the default info with
        /// IsValid false. A failed login also leaves the new empty EncryptionSettings in memory,
        /// unsaved.
        /// </summary>
        public EncryptionInfo IsEncriptionEnable()
        {
            var encryptionInfo = new EncryptionInfo();
            try
            {
                if (GlobalService.Settings == null)
                    return encryptionInfo;

                if (GlobalService.Settings.EncryptionSettings == null)
                {
                    GlobalService.Settings.EncryptionSettings = new EncryptionSettings();
                    var loginService = new LoginService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
                    var response = loginService.Login();
                    if (response == null || response.ErrorCode != KodoErrorCodes.OK || response.Content == null)
                        return encryptionInfo;

                    GlobalService.Settings.EncryptionSettings.UseEncryption = response.Content.Encrypted;
                    GlobalService.Settings.EncryptionSettings.EncryptionAllowed = response.Content.ExcludePolicy.EncryptionAllowed;
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var configurationService = new ConfigurationService(unitOfWork);
                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                    }
                }

                if (GlobalService.Settings.EncryptionSettings != null)
                {
                    encryptionInfo.UseEncryption = GlobalService.Settings.EncryptionSettings.UseEncryption;
                    // The flag is worked out by decrypting the stored password and testing the
                    // plain text for empty.
                    encryptionInfo.EmptyEncryptionPassword = string.IsNullOrEmpty(Encryption.ToInsecureString(Encryption.DecryptString(GlobalService.Settings.EncryptionSettings.EncryptionPassword)));
                    encryptionInfo.EncryptionAllowed = GlobalService.Settings.EncryptionSettings.EncryptionAllowed;
                    encryptionInfo.IsValid = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "IsEncriptionEnable error:");
            }
            return encryptionInfo;
        }

        /// <summary>
        /// Returns false without consulting the include and exclude rules when no network is
        /// available or the TSM server does not answer on the stored port. The matching rule
        /// returned through the out parameter is discarded. For example, a file that the rules
        /// include still gives false while the host is unreachable.
        /// </summary>
        public bool IsFileIncluded(string fileName)
        {
            using (var unitOfWork = new UnitOfWork())
            {
                bool result = false;
                var configurationService = new ConfigurationService(unitOfWork);
                var settings = configurationService.GetSettings();
                if (settings == null)
                {
                    return result;
                }


                if (NetworkInterface.GetIsNetworkAvailable()
                    && NetworkPing.IsHostAvailable(settings.Server, settings.Port, settings.UseVpn))
                {
                    IncludeExclude includeExclude;
                    result = settings.IsFileIncluded(fileName, out includeExclude);
                }

                return result;
            }
        }

        public UpdateDTO IsUpdateRequired()
        {
            var updateService = new UpdateService();
            return updateService.IsUpgradeRequired();
        }

        /// <summary>
        /// Validates the Kerberos token to obtain client credentials, then logs in to server with
        /// them and rebuilds settings from the reply. Returns false for an empty token, a rejected
        /// token, a failed login, a saved settings Id of Guid.Empty or any exception; exceptions
        /// also send logs. On success the device name is set, the OS user is recorded,
        /// RememberPassword is forced on, and ConfigurationChanged is raised outside the lock.
        /// </summary>
        public bool KerberosLogin(string server, string osUserName, string kerberosToken)
        {
            try
            {
                if (string.IsNullOrEmpty(kerberosToken))
                    return false;

                ClientCredentials clientCredentials;
                // The token is checked against the stored KodoServer, while the login further on
                // goes to the server argument.
                using (var kerberosRestService = new KerberosRestService(GlobalService.Settings.KodoServer))
                {
                    clientCredentials = kerberosRestService.ValidateKerberosToken(kerberosToken);
                    if (clientCredentials == null)
                        return false;
                }

                using (var unitOfWork = new UnitOfWork())
                {
                    lock (GlobalService.GetSettingsLocker())
                    {
                        var configurationService = new ConfigurationService(unitOfWork);

                        if (GlobalService.Settings == null)
                        {
                            GlobalService.Settings = GetConfiguration();
                        }
                        var loginService = new LoginService(server, clientCredentials.ClientId, clientCredentials.ClientSecret);
                        loginService.SetRequestClientSecret(true);
                        var response = loginService.Login();
                        if (response == null)
                        {
                            return false;
                        }

                        if (response.ErrorCode != KodoErrorCodes.OK || response.Content == null)
                        {
                            return false;
                        }

                        GlobalService.Settings = configurationService.SetConfigurationFromServer(osUserName, server, response.Content);

                        var deviceService = new DevicesService(server, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
                        deviceService.SetDeviceName();

                        if (!string.IsNullOrEmpty(osUserName))
                        {
                            GlobalService.Settings.OsUsername = osUserName;
                            UserProfileHelper.Instance.SetUserName(osUserName);
                        }

                        // save configuration
                        GlobalService.Settings.RememberPassword = true;
                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);

                        // After saving, a device that is encrypted while its policy forbids
                        // encryption triggers a conflict notification;
                        // ResolvEncryptionPoliceConflict handles that state.
                        if (GlobalService.Settings.EncryptionSettings.UseEncryption && !GlobalService.Settings.EncryptionSettings.EncryptionAllowed)
                        {
                            NotificationService.Instance.SendNotification(new Notification(NotificationType.EncryptionPoliceConflict, NotificationCategory.KodoHistory));
                        }
                    }

                    // A saved Id of Guid.Empty is reported as failure. This check runs after the
                    // lock is released.
                    if (GlobalService.Settings.Id == Guid.Empty)
                    {
                        return false;
                    }
                    Log.Information("Device has been registered for userName: " + osUserName + ", kodoServer: " + server);
                    SendLogs();
                }
                NotifyConfigurationChanged();
                return true;

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on Kerberos login: for userName: " + osUserName + ", kodoServer: " + server);
                SendLogs();
                return false;
            }
        }

        public List<string> ListGoSyncWorkstationNamespaces(string workstationGuid)
        {
            var backupRestService = new BackupRESTService(GlobalService.Settings.KodoServer);
            return backupRestService.ListGoSyncWorkstationNamespaces(workstationGuid);
        }

        /// <summary>
        /// Returns an empty list when the REST call throws; the exception is logged.
        /// </summary>
        public List<Element> ListMobileDir(string deviceGuid, string path, DateTime pointInTime, bool includeSubdirs)
        {
            var response = new List<Element>();
            try
            {
                var restoreRestService = new RestoreRestService(GlobalService.Settings.KodoServer);
                response = restoreRestService.ListMobileDir(deviceGuid, path, pointInTime, includeSubdirs);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "API ListMobileDir:");
            }
            return response;
        }

        public List<Element> ListMobileVersion(string deviceGuid, string path)
        {
            var response = new List<Element>();
            try
            {
                var restoreRestService = new RestoreRestService(GlobalService.Settings.KodoServer);
                response = restoreRestService.ListMobileVersion(deviceGuid, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "API ListMobileVersion:");
            }
            return response;
        }

        /// <summary>
        /// Logs in with a user name and password and, on success, stores identities, credentials
        /// and encryption flags. isFirstLogin rebuilds settings from the reply and names the
        /// device. firstLogin is wider, since it is also true when client credentials are missing,
        /// and controls whether the client id, secret and TSM password are stored and whether
        /// ConfigurationChanged is raised. The method does not throw: a missing reply or an
        /// exception gives ConnectionProblem with code Other.
        /// </summary>
        public LoginResult Login(string server, string username, string password, bool isFirstLogin,
            string osUserName, bool rememberPassword)
        {
            var result = new LoginResult();
            try
            {
                bool firstLogin = false;
                bool userNameChanged = false;
                using (var unitOfWork = new UnitOfWork())
                {
                    lock (GlobalService.GetSettingsLocker())
                    {
                        var configurationService = new ConfigurationService(unitOfWork);

                        if (GlobalService.Settings == null)
                        {
                            GlobalService.Settings = GetConfiguration();
                        }
                        // For example, with isFirstLogin false and an empty stored ClientSecret,
                        // firstLogin is true, so the credentials from the reply are stored further
                        // on.
                        firstLogin = isFirstLogin || GlobalService.Settings == null || string.IsNullOrEmpty(GlobalService.Settings.ClientId) ||
                            string.IsNullOrEmpty(GlobalService.Settings.ClientSecret);

                        var loginService = new LoginService(server, username, password, firstLogin);

                        var response = loginService.Login();
                        if (response == null)
                        {
                            result.LoginErrorCodes = KodoErrorCodes.Other;
                            result.Details = Resources.ConnectionProblem;
                            result.Description = Resources.ConnectionProblem;
                            return result;
                        }
                        if (response.ErrorCode != KodoErrorCodes.OK || response.Content == null)
                        {
                            result.LoginErrorCodes = response.ErrorCode;
                            if (response.Content != null)
                            {
                                result.Details = response.Content.Details;
                                result.Description = response.Content.Description;
                            }
                            // The cookie is kept globally so that a later SetPassword call with
                            // useOldPassword false can send it.
                            if (response.ErrorCode == KodoErrorCodes.YourPasswordHasBeenReset)
                            {
                                GlobalService.PasswordCookie = response.Content.PasswordCookie;
                            }
                            return result;
                        }
                        if (isFirstLogin)
                        {
                            GlobalService.Settings = configurationService.SetConfigurationFromServer(username, server, response.Content);
                            var deviceService = new DevicesService(server, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
                            deviceService.SetDeviceName();
                        }

                        if (!string.IsNullOrEmpty(osUserName))
                        {
                            // The names are compared ignoring case under the invariant culture, so
                            // "User1" and "USER1" count as the same user and do not mark a change.
                            if (!osUserName.Equals(GlobalService.Settings.OsUsername, StringComparison.InvariantCultureIgnoreCase))
                            {
                                userNameChanged = true;
                            }
                            // save configuration
                            GlobalService.Settings.OsUsername = osUserName;
                            UserProfileHelper.Instance.SetUserName(osUserName);
                        }

                        // save configuration
                        GlobalService.Settings.RememberPassword = rememberPassword;
                        GlobalService.Settings.UserGuid = response.Content.UserGuid;
                        GlobalService.Settings.UserFullName = response.Content.UserFullName;
                        GlobalService.Settings.DeviceGuid = response.Content.DeviceGuid;
                        if (firstLogin)
                        {
                            GlobalService.Settings.ClientId = response.Content.ClientId;
                            GlobalService.Settings.ClientSecret = response.Content.ClientSecret;
                            GlobalService.Settings.SecurePassword = Encryption.ToSecureString(response.Content.TsmPassword);
                        }
                        // An empty TSM address in the reply leaves Server unchanged.
                        if (!string.IsNullOrEmpty(response.Content.TsmAddress))
                            GlobalService.Settings.Server = response.Content.TsmAddress;

                        if (GlobalService.Settings.EncryptionSettings == null)
                        {
                            GlobalService.Settings.EncryptionSettings = new EncryptionSettings();
                        }
                        bool needSendEncryptionChanged = false;
                        // A missing ExcludePolicy counts as encryption not allowed. For example, a
                        // stored EncryptionAllowed of true and a reply without a policy set it to
                        // false and send a change notification.
                        if (GlobalService.Settings.EncryptionSettings.EncryptionAllowed != (response.Content.ExcludePolicy?.EncryptionAllowed ?? false))
                        {
                            GlobalService.Settings.EncryptionSettings.EncryptionAllowed = response.Content.ExcludePolicy?.EncryptionAllowed ?? false;
                            needSendEncryptionChanged = true;
                        }
                        if (GlobalService.Settings.EncryptionSettings.UseEncryption != response.Content.Encrypted)
                        {
                            GlobalService.Settings.EncryptionSettings.UseEncryption = response.Content.Encrypted;
                            needSendEncryptionChanged = true;

                        }
                        // The change notification goes out before saving, while the conflict check
                        // that follows runs on the saved copy.
                        if (needSendEncryptionChanged)
                        {
                            NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.EncryptionPolicyHasBeenChanged, "",
                    KodoMessageType.Info, NotificationCategory.KodoHistory));
                        }

                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                        if (GlobalService.Settings.EncryptionSettings.UseEncryption && !GlobalService.Settings.EncryptionSettings.EncryptionAllowed)
                        {
                            NotificationService.Instance.SendNotification(new Notification(NotificationType.EncryptionPoliceConflict, NotificationCategory.KodoHistory));
                        }
                    }
                    // Checked after the lock is released and on the saved settings; Guid.Empty is
                    // reported as LoginFailed even though the server accepted the credentials.
                    if (GlobalService.Settings.Id == Guid.Empty)
                    {
                        result.IsLoginSucceeded = false;
                        result.Details = Resources.LoginFailed;
                        return result;
                    }

                    if (firstLogin)
                    {
                        NotifyConfigurationChanged();
                        // The | operator evaluates both flags. The registration log is only
                        // reachable inside the firstLogin branch, so a changed user name on an
                        // ordinary login sends no logs.
                        if (isFirstLogin | userNameChanged)
                        {
                            Log.Information("Device has been registered for {username}", username);
                            SendLogs();
                        }
                    }
                }
                result.IsLoginSucceeded = true;
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on login:");
                result.LoginErrorCodes = KodoErrorCodes.Other;
                result.Details = Resources.ConnectionProblem;
                result.Description = Resources.ConnectionProblem;
                SendLogs();
                return result;
            }
        }

        public void Logout()
        {
            if (OnLogout != null)
            {
                OnLogout();
            }
        }

        /// <summary>
        /// Hosts this very instance on the local named pipe; the endpoint's relative address
        /// KodoService is appended to the base pipe address.
        /// </summary>
        public void Open()
        {
            _serviceHost = new ServiceHost(this, new Uri("net.pipe://localhost/Kodo"));

            // Ten-day timeouts keep idle sessions and long calls open, and message and buffer
            // limits are raised to int.MaxValue. At most 10 connections are accepted at once.
            var binding = new NetNamedPipeBinding
            {
                ReceiveTimeout = TimeSpan.FromDays(10),
                SendTimeout = TimeSpan.FromDays(10),
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxConnections = 10
            };
            // 524288 is 512 × 1024 and caps the length of any single array read from a message.
            binding.ReaderQuotas.MaxArrayLength = 524288;
            _serviceHost.AddServiceEndpoint(typeof(IApiService), binding, "KodoService");
            // Clients can connect only once this call has returned.
            _serviceHost.Open();
        }

        public void PausingSendingFor(int milisecond)
        {
            if (PauseSending != null)
            {
                PauseSending(milisecond);
            }
        }

        /// <summary>
        /// Fetches the profile and, only when its photo hash differs from the stored one, downloads
        /// the photo and saves email, name, hash and photo under the lock. For example, a stored
        /// hash of null and a server hash that is set cause a download and save, while equal hashes
        /// write nothing. Returns null when settings or UserGuid are missing or the profile cannot
        /// be loaded. An exception raised after the profile arrived still returns that profile.
        /// </summary>
        public TallatixUserDetailsForUser RefreshUserPhoto()
        {
            TallatixUserDetailsForUser userDetails = null;
            try
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    if (GlobalService.Settings == null || string.IsNullOrEmpty(GlobalService.Settings.UserGuid))
                    {
                        return userDetails;
                    }
                    var userService = new UserService(GlobalService.Settings.KodoServer);
                    userDetails = userService.GetUserProfile(GlobalService.Settings.UserGuid);
                    if (userDetails == null)
                    {
                        Log.Debug("Error: Loading user image failed.");
                        SendLogs();
                        return userDetails;
                    }

                    if (userDetails.PhotoMD5 != GlobalService.Settings.UserPhotoHash)
                    {
                        lock (GlobalService.GetSettingsLocker())
                        {
                            var image = userService.GetUserPhoto(GlobalService.Settings.UserGuid);
                            GlobalService.Settings.Email = userDetails.Email;
                            GlobalService.Settings.UserFullName = userDetails.UserFullName;
                            GlobalService.Settings.UserPhotoHash = userDetails.PhotoMD5;
                            GlobalService.Settings.UserPhoto = image;
                            var configurationService = new ConfigurationService(unitOfWork);
                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RefreshUserPhoto exception:");
            }
            return userDetails;
        }

        /// <summary>
        /// Acts only when the device uses encryption while its policy forbids it. In that case all
        /// server backups are deleted, encryption is switched off on the server, and the local
        /// password is cleared. TSM sessions are closed when the Kodo API is not used, settings are
        /// saved, and local backup files are deleted. When there is no conflict, the lock block
        /// ends without returning and the method reports UnexpectedError.
        /// </summary>
        public SetEncryptionSettingsResult ResolvEncryptionPoliceConflict()
        {
            var result = new SetEncryptionSettingsResult();
            try
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    var backupRest = new BackupRESTService(GlobalService.Settings.KodoServer);
                    var configurationService = new ConfigurationService(unitOfWork);
                    lock (GlobalService.GetSettingsLocker())
                    {
                        var response = CheckEncryptionSetting();
                        if (response != null)
                            return response;
                        var oldPassEncr = Encryption.ToInsecureString(Encryption.DecryptString(GlobalService.Settings.EncryptionSettings.EncryptionPassword));

                        if (GlobalService.Settings.EncryptionSettings.UseEncryption && !GlobalService.Settings.EncryptionSettings.EncryptionAllowed)
                        {
                            // Any non-null reply from DeleteAllBackup or SetEncryption returns
                            // before local settings change, so a server-side failure leaves local
                            // encryption settings as they were.
                            var deleteAllBackupResponse = backupRest.DeleteAllBackup(GlobalService.Settings.DeviceGuid);
                            if (deleteAllBackupResponse != null)
                                return PrepareErrorResult("DeleteAllBackup error ", deleteAllBackupResponse,
                                    EncryptionSettingsResult.UnexpectedError,
                                    Resources.UnexpectedErrorHasOccurred);

                            var setEncryptionResponse = backupRest.SetEncryption(GlobalService.Settings.DeviceGuid,
                                false);
                            if (setEncryptionResponse != null)
                                return PrepareErrorResult("SetEncryption error ", setEncryptionResponse,
                                    EncryptionSettingsResult.UnexpectedError,
                                    Resources.UnexpectedErrorHasOccurred);

                            GlobalService.Settings.EncryptionSettings.EncryptionPassword = string.Empty;
                            GlobalService.Settings.EncryptionSettings.UseEncryption = false;
                            if (!GlobalService.Settings.UseKodoAPI)
                            {
                                TsmSessionProvider.Instance.CloseALLSession();
                            }

                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                            BackupService backupService = new BackupService(unitOfWork);
                            backupService.DeleteAllBackupFiles();
                            NotifyConfigurationChanged();
                            result.ResultTyp = EncryptionSettingsResult.OK;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ResolvEncryptionPoliceConflict exception:");
                SendLogs();
            }
            result.ResultTyp = EncryptionSettingsResult.UnexpectedError;
            return result;
        }

        /// <summary>
        /// Restores from another workstation's node and forwards each data block to the client's
        /// DataRestored. A null workstation or any exception gives -1.
        /// </summary>
        public long RestorEncryptedObject(Workstation workstation, RestoreObject restorObject, DateTime? pointInTime, string restorePath)
        {
            var clientCallBack = OperationContext.Current.GetCallbackChannel<IRestoreServiceCallback>();
            try
            {
                if (workstation != null)
                {
                    using (RestoreService restoreService = new RestoreService())
                    {
                       return restoreService.RestorEncryptedObject(GlobalService.Settings.Server,
                          workstation.TsmNodeName, workstation.TsmNodePassword,
                          restorObject, pointInTime, restorePath, 2, (data) =>
                          {
                              clientCallBack.DataRestored(data);
                          });
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Returns -2 and asks the client for the password when encryption is on but no password is
        /// stored. Otherwise the decrypted password is put on the restore object and the restore
        /// runs against this device's own node. No progress callback is passed, so the client
        /// receives no DataRestored calls from this path, and exceptions give -1.
        /// </summary>
        public long RestorEncryptedObjectFromCurrentWorkstation(RestoreObject restorObject, DateTime? pointInTime, string restorePath)
        {
            var encryptionSettings = GlobalService.Settings.EncryptionSettings;
            if (encryptionSettings != null && encryptionSettings.UseEncryption && string.IsNullOrEmpty(Encryption.ToInsecureString(Encryption.DecryptString(encryptionSettings.EncryptionPassword))))
            {
                NotificationService.Instance.SendNotification(new Notification(NotificationType.EncryptionPasswordRequired, NotificationCategory.KodoHistory));
                return -2;
            }
            restorObject.EncryptionPasword = Encryption.ToInsecureString(Encryption.DecryptString(encryptionSettings?.EncryptionPassword));
            var clientCallBack = OperationContext.Current.GetCallbackChannel<IRestoreServiceCallback>();
            try
            {
                using (RestoreService restoreService = new RestoreService())
                {
                    return restoreService.RestorEncryptedObject(GlobalService.Settings.Server,
                          GlobalService.Settings.NodeName, GlobalService.Settings.GetPassword(),
                          restorObject, pointInTime, restorePath, 2, null);

                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Unlike the other restore methods there is no try block, so exceptions reach the caller
        /// instead of becoming -1.
        /// </summary>
        public long RestoreObject(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath)
        {
            var clientCallBack = OperationContext.Current.GetCallbackChannel<IRestoreServiceCallback>();
            using (RestoreService restoreService = new RestoreService())
            {
                return restoreService.RestoreObject(tsmObjectDto, pointInTime, restorePath, 2, (data) =>
                {
                    clientCallBack.DataRestored(data);
                });
            }
        }

        /// <summary>
        /// Restores a TSM object from another workstation's node and forwards each data block to
        /// the client; a null workstation or any exception gives -1.
        /// </summary>
        public long RestoreObjectFromWorkstation(Workstation workstation, TsmObjectDto tsmObjectDto,
            DateTime? pointInTime, string restorePath)
        {
            var clientCallBack = OperationContext.Current.GetCallbackChannel<IRestoreServiceCallback>();
            try
            {
                if (workstation != null)
                {
                    using (RestoreService restoreService = new RestoreService())
                    {
                        return restoreService.RestoreObjectFromWorkstation(GlobalService.Settings.Server,
                            workstation.TsmNodeName, workstation.TsmNodePassword,
                            tsmObjectDto, pointInTime, restorePath, 2, (data) =>
                            {
                                clientCallBack.DataRestored(data);
                            });
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Copies only BackupEmailSetting and IncludesExcludes from the argument; every other field
        /// of it is ignored. GlobalService.Settings must already be loaded. Returns the global
        /// settings after the save.
        /// </summary>
        public Settings SaveBackupConfiguration(Settings settings)
        {
            using (var unitOfWork = new UnitOfWork())
            {
                lock (GlobalService.GetSettingsLocker())
                {
                    var configurationService = new ConfigurationService(unitOfWork);

                    GlobalService.Settings.BackupEmailSetting = settings.BackupEmailSetting;
                    GlobalService.Settings.IncludesExcludes = settings.IncludesExcludes;
                    GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                }

                NotifyConfigurationChanged();
            }
            return GlobalService.Settings;
        }

        /// <summary>
        /// Applies only when the stored client settings allow users to change bandwidth: it marks
        /// the bandwidth as user-changed and copies both bytes-per-second limits. When changes are
        /// not allowed, the call does nothing and reports nothing.
        /// </summary>
        public void SaveClientSettingsBandwidth(ClientSettings clientSettings)
        {
            try
            {
                lock (GlobalService.GetClientSettingsLocker())
                {
                    if (GlobalService.ClientSettings.IsUserAllowToChangeBandwidth)
                    {
                        using (var unitOfWork = new UnitOfWork())
                        {
                            var configurationService = new ConfigurationService(unitOfWork);
                            GlobalService.ClientSettings.IsBandwidthChangedByUser = true;
                            GlobalService.ClientSettings.MaximumDownloadBytesPerSecond = clientSettings.MaximumDownloadBytesPerSecond;
                            GlobalService.ClientSettings.MaximumUploadBytesPerSecond = clientSettings.MaximumUploadBytesPerSecond;
                            GlobalService.ClientSettings = configurationService.SaveClientSettings(GlobalService.ClientSettings);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SaveClientSettingsBandwidth exception:");
            }
        }

        public void SaveFileExtensions(List<FileExtension> fileExtensions)
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var configurationService = new ConfigurationService(unitOfWork);

                configurationService.UpdateFileExtensions(fileExtensions);
                // The unit of work is committed explicitly before it is disposed.
                unitOfWork.Commit();
            }
        }

        /// <summary>
        /// Returns the service's list directly, while a null workstation or an error gives the
        /// empty list.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public List<TsmObjectDto> SearchFileFromWorkstation(string fileSpace, string ll, DateTime pointInTime,
            Workstation workstation)
        {
            var result = new List<TsmObjectDto>();
            try
            {
                if (workstation != null)
                {
                    using (TsmListService tsmListService = new TsmListService())
                    {
                        return tsmListService.SearchFileFromWorkstation(fileSpace, ll, pointInTime,
                        GlobalService.Settings.Server, workstation.TsmNodeName, workstation.TsmNodePassword);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SearchFileFromWorkstation error:");
            }
            return result;
        }

        public List<Element> SearchKodoFile(string searchText, string deviceGuid, bool global)
        {
            var backupRestService = new BackupRESTService(GlobalService.Settings.KodoServer);
            return backupRestService.SearchFile(searchText, deviceGuid, global);
        }

        /// <summary>
        /// Argument checks throw before the try block, so they reach the caller, while service
        /// failures are logged and give null. Name, when set, must be 1 to 255 characters long;
        /// size may be 0 but not negative; page starts at 1. For example, a 256-character name
        /// throws ArgumentException and page 0 throws ArgumentOutOfRangeException.
        /// </summary>
        public KodoCollection<ProtectedObjectDetailsSearchResponse> SearchProtectedObject(ProtectedObjectUserSearchRequest body, IEnumerable<string> fields = null,
                                                                                          int size = 30, int page = 1, string sortBy = null)
        {
            // verify the required parameter 'body' is set
            if (body == null)
                throw new ArgumentNullException("body");

            if (body.Name != null)
                if (body.Name.Length == 0 || body.Name.Length > 255)
                    throw new ArgumentException("Field 'Name' size must be between 1 and 255");

            // verify the required parameter 'size' is set
            if (size < 0) throw new ArgumentOutOfRangeException("size");

            // verify the required parameter 'page' is set
            if (page < 1) throw new ArgumentOutOfRangeException("page");
            KodoCollection<ProtectedObjectDetailsSearchResponse> result = null;

            try
            {
                using (IProtectedObjectsService service = new ProtectedObjectsService(GlobalService.Settings.KodoServer))
                {
                    result = service.SearchProtectedObject(body, fields, size, page, sortBy);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SearchProtectedObject has thrown an exception");
            }

            return result;
        }

        public void SendNotification(Notification notification)
        {
            NotificationService.Instance.SendNotification(notification);
        }


        /// <summary>
        /// Handles three changes to the device's encryption. Turning it on needs the policy to
        /// allow it and a non-empty new password; turning it off needs the old password verified;
        /// keeping it on re-verifies the old password. Every path that changes something pauses 15
        /// seconds and then deletes all local backup files, and the on and off paths also delete
        /// all server backups first. Keeping encryption off changes nothing and returns OK.
        /// </summary>
        public SetEncryptionSettingsResult SetEncryptionSettings(bool useEncryption, string newPassword, string oldPassword)
        {
            var result = new SetEncryptionSettingsResult();
            try
            {
                // Incoming values are decrypted to plain text for checks and server requests,
                // while the stored values keep their encrypted form.
                var oldPassNoEncr = Encryption.ToInsecureString(Encryption.DecryptString(oldPassword));
                var newPassNoEncr = Encryption.ToInsecureString(Encryption.DecryptString(newPassword));

                using (var unitOfWork = new UnitOfWork())
                {
                    var backupRest = new BackupRESTService(GlobalService.Settings.KodoServer);
                    var configurationService = new ConfigurationService(unitOfWork);
                    lock (GlobalService.GetSettingsLocker())
                    {
                        var response = CheckEncryptionSetting();
                        if (response != null)
                            return response;
                        // This value is read from the locally stored settings, not fetched from
                        // the server.
                        var encryptionPasswordFromServer = Encryption.ToInsecureString(Encryption.DecryptString(GlobalService.Settings.EncryptionSettings.EncryptionPassword));

                        // The & operator evaluates both operands and on bools gives the same
                        // result as &&. For example, stored encryption off, useEncryption true and
                        // EncryptionAllowed false return EncryptionNotAllowed with nothing
                        // changed.
                        if (!GlobalService.Settings.EncryptionSettings.UseEncryption & useEncryption)
                        {
                            if (!GlobalService.Settings.EncryptionSettings.EncryptionAllowed)
                            {
                                result.ResultTyp = EncryptionSettingsResult.EncryptionNotAllowed;
                                return result;
                            }
                            if (string.IsNullOrEmpty(newPassNoEncr))
                            {
                                result.ResultTyp = EncryptionSettingsResult.EncryptionPasswordRequired;
                                result.ResultDetail = Resources.EncryptionPasswordRequired;
                                return result;
                            }

                            // Server backups are deleted before encryption is switched on, and a
                            // failure here returns before SetEncryption or any local change.
                            var deleteAllBackupResponse = backupRest.DeleteAllBackup(GlobalService.Settings.DeviceGuid);
                            if (deleteAllBackupResponse != null)
                            {
                                return PrepareErrorResult("DeleteAllBackup error ", deleteAllBackupResponse,
                                    EncryptionSettingsResult.UnexpectedError,
                                    Resources.UnexpectedErrorHasOccurred);
                            }

                            var setEncryptionResponse = backupRest.SetEncryption(GlobalService.Settings.DeviceGuid,
                                useEncryption);
                            if (setEncryptionResponse != null)
                                return PrepareErrorResult("SetEncryption error ", setEncryptionResponse,
                                    EncryptionSettingsResult.UnexpectedError,
                                    Resources.UnexpectedErrorHasOccurred);

                            GlobalService.Settings.EncryptionSettings.EncryptionPassword = newPassword;
                            GlobalService.Settings.EncryptionSettings.UseEncryption = useEncryption;
                            // TSM sessions are closed only when the device does not use the Kodo
                            // API.
                            if (!GlobalService.Settings.UseKodoAPI)
                            {
                                TsmSessionProvider.Instance.CloseALLSession();
                            }

                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                            BackupService backupService = new BackupService(unitOfWork);
                            // Blocks this thread for 15 seconds while still holding the settings
                            // lock, so other code waiting on that lock waits as well; local backup
                            // files are deleted afterwards.
                            Thread.Sleep(15000);
                            backupService.DeleteAllBackupFiles();
                            NotifyConfigurationChanged();
                            result.ResultTyp = EncryptionSettingsResult.OK;
                            return result;
                        }

                        if (GlobalService.Settings.EncryptionSettings.UseEncryption && !useEncryption)
                        {

                            // When no password is stored locally, the server checks the old
                            // password through a change request that sets it to the same value.
                            // Otherwise the plain text is compared with the stored one and no
                            // server call is made. For example, a stored "abc" and an entered
                            // "abd" give IncorrectPassword before anything is deleted.
                            if (string.IsNullOrEmpty(encryptionPasswordFromServer))
                            {
                                var pKey = backupRest.GetPublicKey();
                                var oldPassSend = CryptographyHelper.EncryptPasword(pKey, oldPassNoEncr);

                                var changePasswordResponse = backupRest.ChangeEncryptionPassword(oldPassSend, oldPassSend, GlobalService.Settings.DeviceGuid);
                                if (changePasswordResponse != null)
                                    return PrepareErrorResult("Incorrect encryption Password ", changePasswordResponse,
                                        EncryptionSettingsResult.IncorrectPassword, Resources.IncorrectEncryptionPassword);
                            }
                            else
                            {
                                if (oldPassNoEncr != encryptionPasswordFromServer)
                                    return PrepareErrorResult("Incorrect encryption Password ", null,
                                       EncryptionSettingsResult.IncorrectPassword, Resources.IncorrectEncryptionPassword);
                            }


                            var deleteAllBackupResponse = backupRest.DeleteAllBackup(GlobalService.Settings.DeviceGuid);
                            if (deleteAllBackupResponse != null)
                                return PrepareErrorResult("DeleteAllBackup error ", deleteAllBackupResponse,
                                    EncryptionSettingsResult.UnexpectedError,
                                    Resources.UnexpectedErrorHasOccurred);

                            var setEncryptionResponse = backupRest.SetEncryption(GlobalService.Settings.DeviceGuid,
                                useEncryption);
                            if (setEncryptionResponse != null)
                                return PrepareErrorResult("SetEncryption error ", setEncryptionResponse,
                                    EncryptionSettingsResult.UnexpectedError,
                                    Resources.UnexpectedErrorHasOccurred);

                            GlobalService.Settings.EncryptionSettings.EncryptionPassword = string.Empty;
                            GlobalService.Settings.EncryptionSettings.UseEncryption = useEncryption;
                            if (!GlobalService.Settings.UseKodoAPI)
                            {
                                TsmSessionProvider.Instance.CloseALLSession();
                            }

                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                            BackupService backupService = new BackupService(unitOfWork);
                            Thread.Sleep(15000);
                            backupService.DeleteAllBackupFiles();
                            NotifyConfigurationChanged();
                            result.ResultTyp = EncryptionSettingsResult.OK;
                            return result;
                        }

                        // Keeping encryption on re-checks the old password with the server and
                        // then stores oldPassword in its encrypted form. Server backups are not
                        // deleted on this path, but local backup files are.
                        if (GlobalService.Settings.EncryptionSettings.UseEncryption & useEncryption)
                        {
                            var pKey = backupRest.GetPublicKey();
                            var oldPassSend = CryptographyHelper.EncryptPasword(pKey, oldPassNoEncr);

                            var changePasswordResponse = backupRest.ChangeEncryptionPassword(oldPassSend, oldPassSend, GlobalService.Settings.DeviceGuid);
                            if (changePasswordResponse != null)
                                return PrepareErrorResult("Incorrect encryption Password ", changePasswordResponse,
                                    EncryptionSettingsResult.IncorrectPassword, Resources.IncorrectEncryptionPassword);

                            GlobalService.Settings.EncryptionSettings.EncryptionPassword = oldPassword;
                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                            BackupService backupService = new BackupService(unitOfWork);
                            Thread.Sleep(15000);
                            backupService.DeleteAllBackupFiles();
                            NotifyConfigurationChanged();
                        }
                        // Also reached when encryption stays off, returning OK without changing
                        // anything.
                        result.ResultTyp = EncryptionSettingsResult.OK;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SetEncryptionSettings exception:");
                SendLogs();
            }
            result.ResultTyp = EncryptionSettingsResult.UnexpectedError;
            return result;

        }

        /// <summary>
        /// The default thread culture and the resource culture change first, even when settings are
        /// missing and nothing is saved. An unknown culture name makes CultureInfo throw, which is
        /// logged and changes nothing. On save, the REST language is set, notifications are cleared
        /// and ConfigurationChanged is invoked inside the lock.
        /// </summary>
        public void SetKodoLanguage(string language)
        {
            try
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(language);
                Resources.Culture = new System.Globalization.CultureInfo(language);

                using (var unitOfWork = new UnitOfWork())
                {
                    var configurationService = new ConfigurationService(unitOfWork);
                    lock (GlobalService.GetSettingsLocker())
                    {
                        if (GlobalService.Settings != null)
                        {
                            GlobalService.Settings.Language = language;
                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                            RestService.SetLanguage(language);
                            NotificationService.Instance.ClearNotification();
                            ConfigurationChanged();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SetKodoLanguage error:");
            }
        }

        /// <summary>
        /// Builds the request with the device UUID and either the stored password, when
        /// useOldPassword is set, or the cookie Login kept after a reset. With neither, no proof of
        /// the old password is sent. Returns the server reply whatever its code, or null after an
        /// exception.
        /// </summary>
        public RestResponseObject<ErrorResponse> SetPassword(string server, string userName, string newPassword, bool useOldPassword)
        {
            RestResponseObject<ErrorResponse> result = null;
            try
            {
                var newPasswordRequest = new NewPasswordRequest
                {
                    UserName = userName,
                    NewPassword = newPassword,
                    DeviceId = ManufactureHelper.GetDeviceUuid()
                };
                if (useOldPassword)
                {
                    newPasswordRequest.OldPassword = GlobalService.Settings.Password;
                }
                else if (!string.IsNullOrEmpty(GlobalService.PasswordCookie))
                {
                    newPasswordRequest.PasswordCookie = GlobalService.PasswordCookie;
                }
                using (var userService = new UserService(server))
                {
                    result = userService.SetPassword(newPasswordRequest);
                    if (result.ErrorCode == KodoErrorCodes.OK)
                    {
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SetPassword exception:");
            }
            return result;
        }

        /// <summary>
        /// Does nothing when settings are not loaded; otherwise saves only the RememberPassword
        /// flag.
        /// </summary>
        public void SetPasswordRemember(bool rememberPassword)
        {
            try
            {
                if (GlobalService.Settings != null)
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        lock (GlobalService.GetSettingsLocker())
                        {
                            var configurationService = new ConfigurationService(unitOfWork);

                            // save configuration
                            GlobalService.Settings.RememberPassword = rememberPassword;
                            GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on login:");
                SendLogs();
            }
        }

        /// <summary>
        /// Creates empty settings when none are loaded, then applies the installer's address only
        /// when no Kodo server is set. For example, an empty stored address takes the installer
        /// value and is saved, while an existing address returns without saving.
        /// </summary>
        public void SetServerAddressFromInstalator(string serverAddress)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork())
                {
                    lock (GlobalService.GetSettingsLocker())
                    {
                        var configurationService = new ConfigurationService(unitOfWork);

                        if (GlobalService.Settings == null)
                        {
                            GlobalService.Settings = new Settings();
                        }
                        if (!string.IsNullOrEmpty(GlobalService.Settings.KodoServer))
                        {
                            return;
                        }

                        GlobalService.Settings.KodoServer = serverAddress;

                        // save configuration
                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                        Log.Information("Kodo Server set to {address}", serverAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SetServerAddressFromInstalator");
            }
        }

        public void ShowRestoreView(string path)
        {
            NotificationService.Instance.SendNotification(new RestoreFolderNotification(path));
        }

        public void ShowWindow()
        {
            NotificationService.Instance.SendNotification(new Notification(NotificationType.ShowWindow, NotificationCategory.None));
        }

        public void StopService()
        {
            if (OnStopService != null)
            {
                OnStopService();
            }
        }

        /// <summary>
        /// Kills every process named Tallatix.Kodo, logging each one's executable path first. An
        /// exception for one process ends the whole loop, so processes after it in the list are not
        /// killed.
        /// </summary>
        public void TerminateWindow()
        {
            try
            {
                string processName = "Tallatix.Kodo";
                foreach (Process process in Process.GetProcessesByName(processName).ToList())
                {
                    Log.Error("KODO window terminated by Service {filename}", process.MainModule.FileName);
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TerminateWindow error");
            }
        }

        /// <summary>
        /// Tests the stored client credentials against server and changes no settings. Returns
        /// false when credentials are missing or the login reply is missing or not OK.
        /// </summary>
        public bool TryAutoLogin(string server)
        {
            using (var unitOfWork = new UnitOfWork())
            {
                if (GlobalService.Settings == null || string.IsNullOrEmpty(GlobalService.Settings.ClientId) ||
                    string.IsNullOrEmpty(GlobalService.Settings.ClientSecret))
                {
                    return false;
                }
                lock (GlobalService.GetSettingsLocker())
                {
                    var loginService = new LoginService(server, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);

                    var response = loginService.Login();
                    if (response == null || response.ErrorCode != KodoErrorCodes.OK || response.Content == null)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        public void UnPausingSending()
        {
            if (UnPauseSending != null)
            {
                UnPauseSending();
            }
        }

        /// <summary>
        /// The null check lets this run while the event has no subscribers.
        /// </summary>
        protected void NotifyConfigurationChanged()
        {
            if (ConfigurationChanged != null)
            {
                ConfigurationChanged();
            }
        }

        /// <summary>
        /// Returns null when encryption settings are ready, or an error result otherwise. Missing
        /// settings give UnexpectedError. When encryption settings are missing, they are filled
        /// from a login and saved, and a failed login gives AuthorizationFailed. Callers already
        /// hold the settings lock, and Monitor locks are re-entrant for the owning thread, so
        /// taking it again here does not block.
        /// </summary>
        private SetEncryptionSettingsResult CheckEncryptionSetting()
        {
            var result = new SetEncryptionSettingsResult();
            using (var unitOfWork = new UnitOfWork())
            {
                BackupRESTService backupRest = new BackupRESTService(GlobalService.Settings.KodoServer);
                var configurationService = new ConfigurationService(unitOfWork);
                lock (GlobalService.GetSettingsLocker())
                {
                    if (GlobalService.Settings == null)
                    {
                        result.ResultTyp = EncryptionSettingsResult.UnexpectedError;
                        result.ResultDetail = Resources.UnexpectedErrorHasOccurred;
                        Log.Error("SetEncryptionSettings error: Settings is null");
                        return result;
                    }
                    if (GlobalService.Settings.EncryptionSettings == null)
                    {
                        GlobalService.Settings.EncryptionSettings = new EncryptionSettings();
                        var loginService = new LoginService(GlobalService.Settings.KodoServer, GlobalService.Settings.ClientId, GlobalService.Settings.ClientSecret);
                        var response = loginService.Login();
                        // On a failed login the new empty EncryptionSettings stays on the
                        // in-memory settings without being saved.
                        if (response == null || response.ErrorCode != KodoErrorCodes.OK || response.Content == null)
                        {
                            result.ResultTyp = EncryptionSettingsResult.UnexpectedError;
                            result.ResultDetail = Resources.AuthorizationFailed;
                            return result;
                        }

                        GlobalService.Settings.EncryptionSettings.EncryptionAllowed = response.Content.ExcludePolicy.EncryptionAllowed;
                        GlobalService.Settings.EncryptionSettings.UseEncryption = response.Content.Encrypted;
                        GlobalService.Settings = configurationService.SaveSettings(GlobalService.Settings);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds an error result of the given type. A reply with content has its description and
        /// code logged, and its details become ResultDetail. With no reply, only the title is
        /// logged and the caller's description is used. A reply without content logs nothing and
        /// leaves ResultDetail unset. For example, SetEncryptionSettings passes null for a local
        /// password mismatch, so ResultDetail becomes Resources.IncorrectEncryptionPassword.
        /// </summary>
        private SetEncryptionSettingsResult PrepareErrorResult(string logTitle, RestResponseObject<ErrorResponse> response,
            EncryptionSettingsResult encryptionSettingsResult, string description)
        {
            var result = new SetEncryptionSettingsResult();

            if (response != null)
            {
                if (response.Content != null)
                {
                    Log.Error("{title} {description} {errorCode}", logTitle, response.Content.Description, response.ErrorCode);
                    result.ResultDetail = response.Content.Details;
                }
            }
            else
            {
                Log.Error("{title}", logTitle);
                result.ResultDetail = description;
            }
            result.ResultTyp = encryptionSettingsResult;
            return result;
        }
    } //end of ApiService
} // end of namespace
