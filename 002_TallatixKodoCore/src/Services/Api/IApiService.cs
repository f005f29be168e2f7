/*
 * Defines the WCF service contract a client uses to drive the Kodo service. It covers login and
 * authentication, backup configuration, encryption settings, browsing and restoring backed-up
 * objects, tags, notifications and window control. The contract is duplex: the service can call
 * the client back through IRestoreServiceCallback on the same channel. Every member is an
 * operation contract, including Open, Dispose and StopService, so these are remote calls rather
 * than local lifetime methods.
 */
namespace Tallatix.Kodo.Core.Services.Api
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Tallatix.Kodo.Core.Infrastructure.DTO;
    using Tallatix.Kodo.Core.Model.Configuration;
    using Tallatix.Kodo.Core.Services.Dto;
    using Tallatix.Kodo.Core.Services.Enums;
    using Tallatix.Kodo.Core.Services.Remote.Responses;

    /// <summary>
    /// A duplex contract needs a binding that supports callbacks, such as NetTcpBinding or
    /// WSDualHttpBinding. A service using a binding without duplex support cannot be hosted with
    /// this contract.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRestoreServiceCallback))]
    public interface IApiService
    {
        [OperationContract]
        TagDTO AddNewTag(TagDTO newTag);

        /// <summary>
        /// Takes no restore identifier, so the service itself must track which restore is running.
        /// </summary>
        [OperationContract]
        void CancelRestoring();

        [OperationContract]
        SetEncryptionSettingsResult ChangeEncryptionPassword(string newPassword, string oldPassword);

        [OperationContract]
        void ChangeServer(string server);

        [OperationContract]
        DeploymentResponse ConfigureApplicationWithToken(string token, string osUserName);

        [OperationContract]
        void ConfirmActualization();

        [OperationContract]
        bool DeleteTag(TagDTO tagToDelete);

        /// <summary>
        /// Calling this through a proxy sends a message to the service. Closing or disposing the
        /// client channel is still the caller's job.
        /// </summary>
        [OperationContract]
        void Dispose();

        [OperationContract]
        long DownloadMobileEncryptedFile(RestoreObject restoreObject, string restorePath);

        [OperationContract]
        long DownloadMobileFile(RestoreObject restoreObject, string restorePath);

        [OperationContract]
        bool DownloadPackage(string version, string destinationPath, bool forceInstallation);

        [OperationContract]
        ProtectedObjectDetails EditProtectedObjectTag(ProtectedObjectDetails file, TagsGuidList tagList);

        /// <summary>
        /// Same signature as IProtectedObjectsService.SearchProtectedObject. The defaults (no field
        /// list, size 30, page 1, no sort) are compiled into callers that reference this interface.
        /// They are not part of the message contract.
        /// </summary>
        [OperationContract]
        KodoCollection<ProtectedObjectDetailsSearchResponse> SearchProtectedObject(
                                                                                    ProtectedObjectUserSearchRequest body 
                                                                                    , IEnumerable<string> fields = null
                                                                                    , int size = 30 
                                                                                    , int page = 1 
                                                                                    , string sortBy = null
                                                                                  ); 
        
        [OperationContract]
        TagDTO EditTag(TagDTO newTag);

        [OperationContract]
        List<DeviceListRecordForDevice> GetAllDevice();

        [OperationContract]
        List<TsmObjectDto> GetAllObjectsFromRemoteStorage();

        [OperationContract]
        List<TsmObjectDto> GetAllObjectsFromRemoteStorageForWorkstation(Workstation workstation);

        [OperationContract]
        List<TagDTO> GetAllTags();

        [OperationContract]
        IList<TsmObjectDto> GetAvailableBackupVersions(TsmObjectDto tsmObjectDto);

        /// <summary>
        /// showDeletedFile is passed on each workstation browse call, so every request sets it
        /// again.
        /// </summary>
        [OperationContract]
        IList<TsmObjectDto> GetAvailableBackupVersionsFromWorkStation(TsmObjectDto tsmObjectDto, Workstation workstation, bool showDeletedFile);

        [OperationContract]
        List<Element> GetBackupedFileVersions(string deviceGuid, string path);

        [OperationContract]
        ClientSettings GetClientSettings();

        [OperationContract]
        Settings GetConfiguration();

        [OperationContract]
        string GetCurrentDeviceGuid();

        [OperationContract]
        string GetCurrentUserGuid();

        [OperationContract]
        ApplicationOverviewDto GetDeviceStorageInfo();

        [OperationContract]
        List<TsmObjectDto> GetDirectoryFromWorkstation(string fileSpace, string hl, DateTime PointInTime, Workstation workstation, bool showDeletedFile);

        [OperationContract]
        List<EmailClientType> GetEmailClientTypes();

        [OperationContract]
        List<FileExtension> GetFileExtensions();

        /// <summary>
        /// Paged by pageSize and pageNumber, unlike GetDirectoryFromWorkstation, which takes no
        /// paging arguments.
        /// </summary>
        [OperationContract]
        List<TsmObjectDto> GetFileFromWorkstation(string fileSpace, string hl, DateTime pointInTime, Workstation workstation, bool showDeletedFile, int pageSize, int pageNumber);

        [OperationContract]
        List<Element> GetFilesfromNamespace(string deviceGuid, string Namespace, string path, DateTime pointInTime);

        [OperationContract]
        List<NotificationHistory> GetFilesHistoryList();

        /// <summary>
        /// Callers that omit includesubdirs pass false.
        /// </summary>
        [OperationContract]
        List<Element> GetFilesList(string deviceGuid, string path, DateTime pointInTime, bool includesubdirs = false);
        
        [OperationContract]
        List<string> GetFileSpacesForWorkstation(Workstation workstation);

        [OperationContract]
        List<NotificationHistory> GetKodoHistoryList();

        [OperationContract]
        string GetKodoLanguage();
        
        /// <summary>
        /// Nullable result, so callers must handle null.
        /// </summary>
        [OperationContract]
        DateTime? GetLastBackupDone();

        /// <summary>
        /// Host and credentials are passed directly on each call rather than taken from the
        /// logged-in session.
        /// </summary>
        [OperationContract]
        List<string> GetMgmtClasses(string host, string username, string password);

        [OperationContract]
        Notification GetNotification();

        [OperationContract]
        string GetOSUserName();

        [OperationContract]
        PasswordPolicyResult GetPasswordPolicy(string server, string userName);

        [OperationContract]
        List<ProtectedObjectVersionDetails> GetProtectedObjectVersions(string guid);

        [OperationContract]
        ProtectionState GetProtectedState();

        /// <summary>
        /// The photo comes back as a raw byte array, looked up by guid.
        /// </summary>
        [OperationContract]
        byte[] GetUserPhoto(string guid);

        [OperationContract]
        TallatixUserDetailsForUser GetUserProfile();

        [OperationContract]
        List<TallatixUserListRecordForDevice> GetUsers();

        [OperationContract]
        List<Workstation> GetWorkstations();

        /// <summary>
        /// Checks credentials against a host and returns only a bool, unlike Login, which returns a
        /// LoginResult.
        /// </summary>
        [OperationContract]
        bool IsAuthenticated(string host, string username, string password);

        [OperationContract]
        bool IsDirectoryIncluded(string directoryName);

        [OperationContract]
        EncryptionInfo IsEncriptionEnable();

        [OperationContract]
        bool IsFileIncluded(string fileName);

        [OperationContract]
        UpdateDTO IsUpdateRequired();

        [OperationContract]
        bool KerberosLogin(string server, string osUserName, string kerberosToken);

        [OperationContract]
        List<string> ListGoSyncWorkstationNamespaces(string workstationGuid);

        [OperationContract]
        List<Element> ListMobileDir(string deviceGuid, string path, DateTime pointInTime, bool includeSubdirs);

        [OperationContract]
        List<Element> ListMobileVersion(string deviceGuid, string path);

        /// <summary>
        /// isFirstLogin, osUserName and rememberPassword travel with the credentials on every login
        /// call.
        /// </summary>
        [OperationContract]
        LoginResult Login(string server, string username, string password, bool isFirstLogin, string osUserName, bool rememberPassword);

        [OperationContract]
        void Logout();

        [OperationContract]
        void Open();

        /// <summary>
        /// The pause length is an int in milliseconds, so the longest pause that fits is
        /// int.MaxValue, about 24.8 days. UnPausingSending is the matching call.
        /// </summary>
        [OperationContract]
        void PausingSendingFor(int milisecond);

        [OperationContract]
        TallatixUserDetailsForUser RefreshUserPhoto();

        [OperationContract]
        SetEncryptionSettingsResult ResolvEncryptionPoliceConflict();

        /// <summary>
        /// pointInTime is nullable in all four restore calls. The browse calls, by contrast,
        /// require a non-null DateTime.
        /// </summary>
        [OperationContract]
        long RestorEncryptedObject(Workstation workstation, RestoreObject restorObject, DateTime? pointInTime, string restorePath);

        [OperationContract]
        long RestorEncryptedObjectFromCurrentWorkstation(RestoreObject restorObject, DateTime? pointInTime, string restorePath);
               
        /// <summary>
        /// Restore calls return a long, the same type that the one-way DataRestored callback
        /// carries.
        /// </summary>
        [OperationContract]
        long RestoreObject(TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath);

        [OperationContract]
        long RestoreObjectFromWorkstation(Workstation workstation, TsmObjectDto tsmObjectDto, DateTime? pointInTime, string restorePath);

        /// <summary>
        /// WCF sends back a deserialized copy, so callers must use the returned Settings. The
        /// instance they passed in is not updated.
        /// </summary>
        [OperationContract]
        Settings SaveBackupConfiguration(Settings settings);

        [OperationContract]
        void SaveClientSettingsBandwidth(ClientSettings clientSettings);

        [OperationContract]
        void SaveFileExtensions(List<FileExtension> fileExtensions);

        [OperationContract]
        List<TsmObjectDto> SearchFileFromWorkstation(string fileSpace, string ll, DateTime pointInTime, Workstation workstation);
        
        /// <summary>
        /// Turns encryption on or off and changes passwords in one call. It returns the same result
        /// type as ChangeEncryptionPassword and ResolvEncryptionPoliceConflict.
        /// </summary>
        [OperationContract]
        SetEncryptionSettingsResult SetEncryptionSettings(bool useEncryption, string newPassword, string oldPassword);

        [OperationContract]
        void SetKodoLanguage(string language);

        /// <summary>
        /// Returns the REST response wrapper typed with ErrorResponse rather than a plain success
        /// flag.
        /// </summary>
        [OperationContract]
        Infrastructure.Rest.RestResponseObject<ErrorResponse> SetPassword(string server, string userName, string newPassword, bool useOldPassword);

        [OperationContract]
        void SetPasswordRemember(bool rememberPassword);

        [OperationContract]
        void SetServerAddressFromInstalator(string serverAddress);

        [OperationContract]
        void ShowRestoreView(string path);

        [OperationContract]
        void ShowWindow();

        [OperationContract]
        void StopService();

        [OperationContract]
        void TerminateWindow();

        /// <summary>
        /// Takes only the server, so any credentials must already be held by the service.
        /// </summary>
        [OperationContract]
        bool TryAutoLogin(string server);

        [OperationContract]
        void UnPausingSending();
        
        /// <summary>
        /// Each call passes global, and deviceGuid names the device to search.
        /// </summary>
        [OperationContract]
        List<Element> SearchKodoFile(string searchText, string deviceGuid, bool global);
    }
}
