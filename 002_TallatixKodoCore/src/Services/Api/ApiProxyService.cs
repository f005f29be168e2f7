/*
 * Forwards each local API operation to the service over a duplex WCF channel and takes this object
 * as the callback instance. Connect must run first, because every forwarding method calls the
 * channel field directly, and Dispose closes or aborts the channel and its factory. Restore and
 * download calls go through WithProgress. It stores the caller's progress action for as long as
 * the call blocks, and DataRestored callbacks from the service pass their byte counts to that
 * action.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services.Api
{
    /// <summary>
    /// Client of the service's local API over the client endpoint the App.config names. Restore
    /// progress comes back through DataRestored and goes to the progress action of the running call.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ApiProxyService : IRestoreServiceCallback, IDisposable
    {
        /// <summary>
        /// The name of the client endpoint in the application configuration that the factory is
        /// built from; the config entry must carry the same name.
        /// </summary>
        public const string EndpointName = "KodoApiClient";

        /// <summary>
        /// The factory holds the InstanceContext that wraps this object, through which service
        /// callbacks arrive; it is rebuilt on each reconnect.
        /// </summary>
        private DuplexChannelFactory<IApiService> _factory;
        /// <summary>
        /// Null before Connect and after CloseChannel; it is cast to ICommunicationObject to read
        /// its state and to open, close or abort it.
        /// </summary>
        private IApiService _channel;
        /// <summary>
        /// Set only while a WithProgress call is running and null otherwise, so callbacks that
        /// arrive outside a call go nowhere.
        /// </summary>
        private Action<long> _progress;

        /// <summary>
        /// Opens the channel; a second call keeps an open channel and replaces a faulted one.
        /// </summary>
        public void Connect()
        {
            // The as cast gives null before the first Connect or after CloseChannel, and that case
            // falls through to building a new channel.
            var current = _channel as ICommunicationObject;
            // Only an Opened channel is kept; a Created, Faulted or Closed one leads to a full
            // rebuild.
            if (current != null && current.State == CommunicationState.Opened)
                return;

            // Drops the old channel and factory before new ones replace them; on the first call
            // both are null and nothing happens.
            CloseChannel();
            // Binding the factory to new InstanceContext(this) routes the service's callbacks,
            // such as DataRestored, to this object. ConcurrencyMode.Multiple lets such a callback
            // run while the call that caused it still waits for its reply.
            // UseSynchronizationContext = false keeps callbacks off the caller's UI context.
            _factory = new DuplexChannelFactory<IApiService>(new InstanceContext(this), EndpointName);
            // Made and opened on a thread of its own: Mono's channel leaves an ambient transaction on the thread that
            // makes it, and the caller's later units of work would join it.
            Exception error = null;
            // An exception on another thread does not reach the caller, so it is caught into error
            // and rethrown once the thread has ended.
            var thread = new Thread(() =>
            {
                try
                {
                    // If CreateChannel succeeds but Open throws, _channel stays set to an unopened
                    // proxy; a later Connect sees it is not Opened and rebuilds.
                    _channel = _factory.CreateChannel();
                    ((ICommunicationObject)_channel).Open();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            // Join blocks until the open succeeds or fails, so Connect stays synchronous for its
            // caller and _channel is set when it returns.
            thread.Join();
            if (error != null)
                throw error;
        }

        public void DataRestored(long bytesRead)
        {
            // The null check covers callbacks that come when no progress-reporting call is
            // running.
            _progress?.Invoke(bytesRead);
        }

        public void Dispose()
        {
            CloseChannel();
        }

        private void CloseChannel()
        {
            // The channel is handled first, then the factory; a null entry, meaning never
            // connected or already closed, is skipped.
            foreach (var communicationObject in new[] { _channel as ICommunicationObject, _factory })
            {
                if (communicationObject == null)
                    continue;
                // Only an Opened factory is closed gracefully. Every other object, including a
                // factory still in Created or Faulted state, is aborted, and Abort does not wait
                // on the remote side.
                try
                {
                    // The session channel is aborted: Mono's net.tcp host never answers its close, which then waits out the timeout.
                    if (communicationObject.State == CommunicationState.Opened && communicationObject == _factory)
                        communicationObject.Close();
                    else
                        communicationObject.Abort();
                }
                catch (Exception)
                {
                    // If Close throws, for example on a timeout, Abort still releases the object
                    // and the loop goes on to the next one.
                    communicationObject.Abort();
                }
            }
            // Both fields are cleared, so the next Connect builds afresh and forwarding calls made
            // before it fail instead of using a closed proxy.
            _channel = null;
            _factory = null;
        }

        /// <summary>
        /// Example: RestoreObject(dto, null, path, p =&gt; shown = p) sets _progress. Each
        /// DataRestored(bytesRead) the service sends while the call blocks then reaches that
        /// lambda. When the call returns or throws, _progress is reset. The long result of the call
        /// is passed back unchanged.
        /// </summary>
        private long WithProgress(Action<long> progress, Func<long> call)
        {
            _progress = progress;
            try
            {
                return call();
            }
            finally
            {
                // Done in finally so a call that throws, for example because the channel faulted,
                // still leaves no stale progress action behind.
                _progress = null;
            }
        }

        /// <summary>
        /// Each forwarding method calls _channel directly with no state check, so it needs a
        /// successful Connect first.
        /// </summary>
        public void CancelRestoring() => _channel.CancelRestoring();

        public SetEncryptionSettingsResult ChangeEncryptionPassword(string newPassword, string oldPassword) => _channel.ChangeEncryptionPassword(newPassword, oldPassword);

        public void ChangeServer(string server) => _channel.ChangeServer(server);

        public DeploymentResponse ConfigureApplicationWithToken(string token, string osUserName) => _channel.ConfigureApplicationWithToken(token, osUserName);

        public void ConfirmActualization() => _channel.ConfirmActualization();

        /// <summary>
        /// Mobile downloads report progress through the same DataRestored callback as restores from
        /// the storage manager.
        /// </summary>
        public long DownloadMobileEncryptedFile(RestoreObject restoreObject, string restorePath, Action<long> progress) =>
            WithProgress(progress, () => _channel.DownloadMobileEncryptedFile(restoreObject, restorePath));

        public long DownloadMobileFile(RestoreObject restoreObject, string restorePath, Action<long> progress) =>
            WithProgress(progress, () => _channel.DownloadMobileFile(restoreObject, restorePath));

        public bool DownloadPackage(string version, string destinationPath, bool forceInstallation) => _channel.DownloadPackage(version, destinationPath, forceInstallation);

        public List<DeviceListRecordForDevice> GetAllDevice() => _channel.GetAllDevice();

        public IList<TsmObjectDto> GetAvailableBackupVersionsFromWorkStation(TsmObjectDto tsmObjectDto, Workstation workstation, bool showDeletedFile) =>
            _channel.GetAvailableBackupVersionsFromWorkStation(tsmObjectDto, workstation, showDeletedFile);

        public List<Element> GetBackupedFileVersions(string deviceGuid, string path) => _channel.GetBackupedFileVersions(deviceGuid, path);

        public ClientSettings GetClientSettings() => _channel.GetClientSettings();

        public Settings GetConfiguration() => _channel.GetConfiguration();

        public ApplicationOverviewDto GetDeviceStorageInfo() => _channel.GetDeviceStorageInfo();

        public List<TsmObjectDto> GetDirectoryFromWorkstation(string fileSpace, string hl, DateTime pointInTime, Workstation workstation, bool showDeletedFile) =>
            _channel.GetDirectoryFromWorkstation(fileSpace, hl, pointInTime, workstation, showDeletedFile);

        public List<EmailClientType> GetEmailClientTypes() => _channel.GetEmailClientTypes();

        public List<FileExtension> GetFileExtensions() => _channel.GetFileExtensions();

        /// <summary>
        /// The page size and page number go to the service unchanged; no paging is done on this
        /// side.
        /// </summary>
        public List<TsmObjectDto> GetFileFromWorkstation(string fileSpace, string hl, DateTime pointInTime, Workstation workstation, bool showDeletedFile, int pageSize, int pageNumber) =>
            _channel.GetFileFromWorkstation(fileSpace, hl, pointInTime, workstation, showDeletedFile, pageSize, pageNumber);

        public List<NotificationHistory> GetFilesHistoryList() => _channel.GetFilesHistoryList();

        public List<Element> GetFilesList(string deviceGuid, string path, DateTime pointInTime, bool includesubdirs = false) =>
            _channel.GetFilesList(deviceGuid, path, pointInTime, includesubdirs);

        public List<string> GetFileSpacesForWorkstation(Workstation workstation) => _channel.GetFileSpacesForWorkstation(workstation);

        public List<NotificationHistory> GetKodoHistoryList() => _channel.GetKodoHistoryList();

        public string GetKodoLanguage() => _channel.GetKodoLanguage();

        public DateTime? GetLastBackupDone() => _channel.GetLastBackupDone();

        public List<string> GetMgmtClasses(string host, string username, string password) => _channel.GetMgmtClasses(host, username, password);

        public Notification GetNotification() => _channel.GetNotification();

        public PasswordPolicyResult GetPasswordPolicy(string server, string userName) => _channel.GetPasswordPolicy(server, userName);

        public ProtectionState GetProtectedState() => _channel.GetProtectedState();

        public byte[] GetUserPhoto(string guid) => _channel.GetUserPhoto(guid);

        public TallatixUserDetailsForUser GetUserProfile() => _channel.GetUserProfile();

        public List<Workstation> GetWorkstations() => _channel.GetWorkstations();

        public EncryptionInfo IsEncriptionEnable() => _channel.IsEncriptionEnable();

        public UpdateDTO IsUpdateRequired() => _channel.IsUpdateRequired();

        public bool KerberosLogin(string server, string osUserName, string kerberosToken) => _channel.KerberosLogin(server, osUserName, kerberosToken);

        public List<Element> ListMobileDir(string deviceGuid, string path, DateTime pointInTime, bool includeSubdirs) => _channel.ListMobileDir(deviceGuid, path, pointInTime, includeSubdirs);

        public List<Element> ListMobileVersion(string deviceGuid, string path) => _channel.ListMobileVersion(deviceGuid, path);

        public LoginResult Login(string server, string username, string password, bool isFirstLogin, string osUserName, bool rememberPassword) =>
            _channel.Login(server, username, password, isFirstLogin, osUserName, rememberPassword);

        public void Logout() => _channel.Logout();

        /// <summary>
        /// The duration in milliseconds is passed on unchanged.
        /// </summary>
        public void PausingSendingFor(int milisecond) => _channel.PausingSendingFor(milisecond);

        public TallatixUserDetailsForUser RefreshUserPhoto() => _channel.RefreshUserPhoto();

        public SetEncryptionSettingsResult ResolvEncryptionPoliceConflict() => _channel.ResolvEncryptionPoliceConflict();

        public long RestorEncryptedObject(Workstation workstation, RestoreObject restorObject, DateTime? pointInTime, string restorePath, Action<long> progress) =>
            WithProgress(progress, () => _channel.RestorEncryptedObject(workstation, restorObject, pointInTime, restorePath));

        public long RestoreObject(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, Action<long> progress) =>
            WithProgress(progress, () => _channel.RestoreObject(tsmObjectDto, pointInTime, restorePath));

        public long RestoreObjectFromWorkstation(Workstation workstation, TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath, Action<long> progress) =>
            WithProgress(progress, () => _channel.RestoreObjectFromWorkstation(workstation, tsmObjectDto, pointInTime, restorePath));

        public Settings SaveBackupConfiguration(Settings settings) => _channel.SaveBackupConfiguration(settings);

        /// <summary>
        /// Forwards to the contract's SaveClientSettingsBandwidth operation, whose name differs
        /// from this method's.
        /// </summary>
        public void SaveClientSettings(ClientSettings clientSettings) => _channel.SaveClientSettingsBandwidth(clientSettings);

        public void SaveFileExtensions(List<FileExtension> fileExtensions) => _channel.SaveFileExtensions(fileExtensions);

        public List<TsmObjectDto> SearchFileFromWorkstation(string fileSpace, string ll, DateTime pointInTime, Workstation workstation) =>
            _channel.SearchFileFromWorkstation(fileSpace, ll, pointInTime, workstation);

        public List<Element> SearchKodoFile(string searchText, string deviceGuid, bool global) => _channel.SearchKodoFile(searchText, deviceGuid, global);

        public SetEncryptionSettingsResult SetEncryptionSettings(bool useEncryption, string newPassword, string oldPassword) => _channel.SetEncryptionSettings(useEncryption, newPassword, oldPassword);

        public void SetKodoLanguage(string language) => _channel.SetKodoLanguage(language);

        public RestResponseObject<ErrorResponse> SetPassword(string server, string userName, string newPassword, bool useOldPassword) =>
            _channel.SetPassword(server, userName, newPassword, useOldPassword);

        public void SetPasswordRemember(bool rememberPassword) => _channel.SetPasswordRemember(rememberPassword);

        public void ShowRestoreView(string path) => _channel.ShowRestoreView(path);

        public void ShowWindow() => _channel.ShowWindow();

        public void StopService() => _channel.StopService();

        public void TerminateWindow() => _channel.TerminateWindow();

        public bool TryAutoLogin(string server) => _channel.TryAutoLogin(server);

        public void UnPausingSending() => _channel.UnPausingSending();
    }
}
