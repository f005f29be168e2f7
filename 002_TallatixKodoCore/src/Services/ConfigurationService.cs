/*
 * Reads and saves the stored Settings and ClientSettings records, and merges a server login reply
 * and its policy into Settings. The constructor builds both repositories on the one UnitOfWork it
 * receives, so a single Commit writes pending changes from either repository.
 * SetConfigurationFromServer loads or creates Settings and copies the login fields into it. It
 * then passes the policy part to UpdateBackupPolicy and picks the SSL or plain port through
 * ConnectionSettingsHelper, and it never calls Commit. UpdateBackupPolicy rewrites policy fields
 * and rebuilds the include/exclude rules, registering unseen file extensions and sending a
 * notification for each kind of change. The two save methods run under static locks, so the locks
 * hold across all instances in the process.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Properties;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services
{
    public class ConfigurationService : LogService
    {
        /// <summary>
        /// Static, so SaveClientSettings calls on different instances, each with its own
        /// UnitOfWork, still run one at a time.
        /// </summary>
        private static readonly object _clientSettingsLocker = new object();
        /// <summary>
        /// Static lock for SaveSettings, shared by every ConfigurationService instance in the
        /// process.
        /// </summary>
        private static readonly object _locker = new object();

        public ConfigurationService(UnitOfWork unitOfWork)
        {
            UnitOfWork = unitOfWork;

            ConfigurationRepository = new ConfigurationRepository(UnitOfWork);
            ClientSettingsRepository = new ClientSettingsRepository(UnitOfWork);
        }

        protected ClientSettingsRepository ClientSettingsRepository { get; private set; }

        protected ConfigurationRepository ConfigurationRepository { get; private set; }

        protected UnitOfWork UnitOfWork { get; private set; }

        /// <summary>
        /// This method does not call Commit, so the deletion is only written by a later Commit on
        /// the same UnitOfWork.
        /// </summary>
        public void DeleteSettings(Settings settings)
        {
            ConfigurationRepository.DeleteEntity(settings);
        }

        public List<FileExtension> GetAllFileExtensions()
        {
            return ConfigurationRepository.GetAllFileExtensions().ToList();
        }

        public List<EmailClientType> GetEmailClientTypes()
        {
            return ConfigurationRepository.GetEmailClientTypes();
        }

        /// <summary>
        /// Returns whatever the repository's Get yields; SetConfigurationFromServer treats a null
        /// result as no stored settings yet and starts a new object.
        /// </summary>
        public Settings GetSettings()
        {
            return ConfigurationRepository.Get();
        }

        /// <summary>
        /// Adds or updates the settings and commits, all under the static lock. A concurrency
        /// conflict gets one refresh-and-retry, while validation and other errors are logged and
        /// rethrown to the caller.
        /// </summary>
        public Settings SaveSettings(Settings settings)
        {
            lock (_locker)
            {
                try
                {
                    if (settings.BackupEmailSetting != null)
                    {
                        // A null client type id becomes 0 before the lookup, so the comparison
                        // below is against 0 rather than null.
                        if (settings.BackupEmailSetting.ClientTypeId == null)
                        {
                            settings.BackupEmailSetting.ClientTypeId = 0;
                        }
                        // SingleOrDefault leaves ClientType null when no client type has that id,
                        // and throws if more than one matches.
                        settings.BackupEmailSetting.ClientType = ConfigurationRepository.GetEmailClientTypes().SingleOrDefault(c => c.Id == settings.BackupEmailSetting.ClientTypeId);
                    }

                    // A Guid.Empty Id means the record has never been stored, so it is added; any
                    // other Id is treated as an existing row and updated.
                    if (settings.Id == Guid.Empty)
                    {
                        settings = ConfigurationRepository.AddEntity(settings);
                    }
                    else
                    {
                        settings = ConfigurationRepository.UpdateEntity(settings);
                    }

                    // Commit sits inside the try so that concurrency and validation failures
                    // raised by it reach the handlers below.
                    UnitOfWork.Commit();
                }
                catch (OptimisticConcurrencyException ex)
                {
                    // Waits 2000 ms and then refreshes each conflicting entity with
                    // RefreshMode.ClientWins, which keeps the in-memory values as the ones to
                    // write. The second Commit therefore overwrites the stored row. Because that
                    // Commit is outside the try, a second failure is not handled by these catches.
                    Thread.Sleep(2000);
                    foreach (var entry in ex.StateEntries)
                        UnitOfWork.DataContext.Refresh(System.Data.Entity.Core.Objects.RefreshMode.ClientWins, entry.Entity);
                    UnitOfWork.Commit();
                }
                catch (DbEntityValidationException ex)
                {
                    // Logs each failing entity with its type name and state, followed by every
                    // property error, so the log shows which fields failed before the exception is
                    // rethrown.
                    foreach (var entityValidationError in ex.EntityValidationErrors)
                    {
                        Log.Error("Entity of type \"{name}\" in state \"{state}\" has the following validation errors:", entityValidationError.Entry.Entity.GetType().Name, entityValidationError.Entry.State);
                        foreach (var validationError in entityValidationError.ValidationErrors)
                        {
                            Log.Error("- Property: \"{name}\", Error: \"{error}\"", validationError.PropertyName, validationError.ErrorMessage);
                        }
                    }
                    SendLogs();
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error on saving settings");
                    SendLogs();
                    throw;
                }

                // Returns the entity handed back by the repository's Add or Update, which need not
                // be the instance passed in.
                return settings;
            }
        }

        /// <summary>
        /// Builds Settings from a login reply. It overwrites the identity and connection fields on
        /// the stored object, or on a new one if none exists, and returns it without committing.
        /// </summary>
        public Settings SetConfigurationFromServer(string userName, string kodoServer, LoginResponse loginResponse)
        {
            Settings settings = GetSettings();
            if (settings == null)
            {
                settings = new Settings();
            }

            settings.KodoServer = kodoServer;
            settings.UserName = userName;
            settings.ClientId = loginResponse.ClientId;
            settings.ClientSecret = loginResponse.ClientSecret;

            settings.NodeName = loginResponse.TsmNode;
            // The Tsm password is kept only in the SecureString built by
            // Encryption.ToSecureString.
            settings.SecurePassword = Encryption.ToSecureString(loginResponse.TsmPassword);
            settings.UserFullName = loginResponse.UserFullName;
            settings.UserGuid = loginResponse.UserGuid;
            settings.DeviceGuid = loginResponse.DeviceGuid;

            // Encryption flags are copied from the login only when no EncryptionSettings exist
            // yet, so an existing object keeps its flags. A missing ExcludePolicy gives
            // EncryptionAllowed false.
            if (settings.EncryptionSettings == null)
            {
                settings.EncryptionSettings = new EncryptionSettings();
                settings.EncryptionSettings.UseEncryption = loginResponse.Encrypted;
                settings.EncryptionSettings.EncryptionAllowed = loginResponse.ExcludePolicy?.EncryptionAllowed ?? false;
            }

            // A null or empty TsmAddress keeps the previous Server value.
            if (!string.IsNullOrEmpty(loginResponse.TsmAddress))
            {
                settings.Server = loginResponse.TsmAddress;
            }

            settings = this.UpdateBackupPolicy(settings, loginResponse.ExcludePolicy);

            bool sslAdressChanged = false;

            // Both checks are taken up front from the same helper. The SSL and plain branches
            // below can both run, and the plain one runs last, so its Port wins.
            var connection = new ConnectionSettingsHelper(settings, loginResponse);
            sslAdressChanged = connection.IsSSLAdressNeedUpdate();
            bool isNoSslAdressChanged = connection.IsNoSSLAdressNeedUpdate();

            if (sslAdressChanged)
            {
                bool isAdded = false;
                // The certificate is stored only when the login's timestamp differs from the saved
                // one. With equal timestamps, isAdded stays false and neither the timestamp nor
                // the Port changes here.
                if (loginResponse.TsmSslCertTs != settings.TsmSslCertTs)
                {
                    isAdded = connection.AddSSLCertToDB();
                }

                if (isAdded)
                {
                    settings.TsmSslCertTs = loginResponse.TsmSslCertTs;
                    // TsmSslPort.Value throws InvalidOperationException if the reply carries no
                    // SSL port.
                    settings.Port = loginResponse.TsmSslPort.Value;
                }
            }

            // Moving to a non-SSL address sets the plain port and clears the stored certificate
            // timestamp. A later SSL change then compares against null, so it stores the
            // certificate again.
            if (isNoSslAdressChanged)
            {
                settings.Port = loginResponse.TsmPort.Value;
                settings.TsmSslCertTs = null;
            }

            return settings;
        }

        /// <summary>
        /// Merges a server policy into settings and returns the same object, leaving it untouched
        /// when the policy is null. Any exception is logged and swallowed, so the caller gets
        /// settings holding whatever fields were already changed before the failure.
        /// </summary>
        public Settings UpdateBackupPolicy(Settings settings, ExcludePolicyLoginResponse excludePolicy)
        {
            try
            {
                bool includeExcludeRemoved = false;
                bool includeExcludeAdded = false;
                bool policyChanged = false;

                if (excludePolicy == null)
                {
                    return settings;
                }

                // A rename raises a notification only when a name was already stored; the first
                // assignment below is silent.
                if (!string.IsNullOrEmpty(settings.PolicyName) && settings.PolicyName != excludePolicy.Name)
                {
                    settings.PolicyName = excludePolicy.Name;
                    NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.AssignedPolicyHasBeenChanged, " ", KodoMessageType.Info, NotificationCategory.KodoHistory));
                    policyChanged = true;
                }
                if (string.IsNullOrEmpty(settings.PolicyName) && !string.IsNullOrEmpty(excludePolicy.Name))
                {
                    settings.PolicyName = excludePolicy.Name;
                }

                // The list is loaded once and grows as extensions are created. An extension named
                // in several rules therefore gets a single FileExtension entity and a single
                // AddEntity call.
                List<FileExtension> fileExtensions = ConfigurationRepository.GetAllFileExtensions().ToList();

                bool isMailSettingsFirstDownload = false;

                // isMailSettingsFirstDownload suppresses the change notification when the email
                // setting is created here for the first time.
                if (settings.BackupEmailSetting == null)
                {
                    settings.BackupEmailSetting = new BackupEmailSetting();
                    isMailSettingsFirstDownload = true;
                }

                // A setting marked IsCustom is left as it is. Otherwise the policy-built setting
                // replaces the stored one only when Equals reports a difference.
                if (!settings.BackupEmailSetting.IsCustom)
                {
                    BackupEmailSetting backupEmailSetting = new BackupEmailSetting(excludePolicy, ConfigurationRepository.GetEmailClientTypes());
                    if (!settings.BackupEmailSetting.Equals(backupEmailSetting))
                    {
                        settings.BackupEmailSetting = backupEmailSetting;
                        if (!isMailSettingsFirstDownload)
                        {
                            NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.EmailBackupPoliceHasBeenChange, "", KodoMessageType.Info, NotificationCategory.KodoHistory));
                            policyChanged = true;
                        }
                    }
                }

                settings.Deduplication = excludePolicy.DedupEnabled;
                // The cache size is capped at 2048: 4096 becomes 2048, while 1000 stays 1000.
                settings.DeduplicationCacheSize = excludePolicy.DedupCacheSize > 2048 ? 2048 : excludePolicy.DedupCacheSize;
                settings.DeduplicationCachePath = excludePolicy.DedupCacheFolder;
                settings.Compression = excludePolicy.CompEnabled;

                // An invalid policy folder falls back to KodoTemp at the system drive root. For
                // example, a system directory of C:\Windows\System32 gives C:\KodoTemp.
                if (DirectoryHelper.IsValidDirectory(excludePolicy.TempFolder))
                {
                    settings.TempDirectory = excludePolicy.TempFolder;
                }
                else
                {
                    settings.TempDirectory = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "KodoTemp");
                    Log.Error("Temporary path is invalid: {tmp1}. Temporary path set to: {tmp2}", excludePolicy.TempFolder, settings.TempDirectory);
                }

                settings.MaxSessions = excludePolicy.MaxSessions;
                settings.FileSizeLimit = excludePolicy.FileSizeLimit;
                settings.ModificationDate = DateTimeHelper.ConvertMilisecondToDateTime(excludePolicy.ModificationTime);
                settings.UseVpn = excludePolicy.UseVpn;
                settings.PolicyModificationAllowed = excludePolicy.PolicyModificationAllowed;
                // Holds the rules built from the policy in this pass, which are compared with
                // settings.IncludesExcludes further down.
                List<IncludeExclude> includesExcludesList = new List<IncludeExclude>();

                foreach (var includeDto in excludePolicy.Includes)
                {
                    IncludeExclude include = new IncludeExclude(includeDto.Dir, IncludeExcludeEntryType.Include, includeDto.MgmtClass, false);
                    // Ext is a comma list, and empty entries are dropped. "*.pdf,.doc" gives "pdf"
                    // and "doc", but a bare "pdf" has no extension for Path.GetExtension, so the
                    // throw ends the whole update in the outer catch. ToList parses every entry
                    // before any extension is attached.
                    foreach (var ext in includeDto.Ext.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(e =>
                    {
                        var extension = Path.GetExtension(e);
                        if (string.IsNullOrEmpty(extension))
                        {
                            throw new InvalidOperationException("Incorrect extension value: '" + e + "'");
                        }

                        return extension.Replace(".", "");
                    }).ToList())
                    {
                        // Skips repeats within one rule, so "pdf,pdf" attaches a single extension.
                        if (!include.Extensions.Any(e => e.Id == ext))
                        {
                            // A known extension entity is reused. An unknown one is created, added
                            // to the cached list and registered with the repository, but nothing
                            // is committed here.
                            FileExtension fe = fileExtensions.FirstOrDefault(e => e.Id == ext);
                            if (fe == null)
                            {
                                fe = new FileExtension(ext);
                                fileExtensions.Add(fe);
                                ConfigurationRepository.AddEntity(fe);
                                include.Extensions.Add(fe);
                            }
                            else
                            {
                                include.Extensions.Add(fe);
                            }
                        }
                    }
                    includesExcludesList.Add(include);
                }

                foreach (var excludeDto in excludePolicy.Excludes)
                {
                    // Exclude rules are built with the three-argument constructor, so they get no
                    // MgmtClass. Their extensions are parsed the same way as for includes.
                    IncludeExclude exclude = new IncludeExclude(excludeDto.Dir, IncludeExcludeEntryType.Exclude, false);
                    foreach (var ext in excludeDto.Ext.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(e =>
                    {
                        var extension = Path.GetExtension(e);
                        if (string.IsNullOrEmpty(extension))
                        {
                            throw new InvalidOperationException("Incorrect extension value: '" + e + "'");
                        }

                        return extension.Replace(".", "");
                    }).ToList())
                    {
                        if (!exclude.Extensions.Any(e => e.Id == ext))
                        {
                            FileExtension fe = fileExtensions.FirstOrDefault(e => e.Id == ext);
                            if (fe == null)
                            {
                                fe = new FileExtension(ext);
                                fileExtensions.Add(fe);
                                ConfigurationRepository.AddEntity(fe);
                                exclude.Extensions.Add(fe);
                            }
                            else
                            {
                                exclude.Extensions.Add(fe);
                            }
                        }
                    }

                    includesExcludesList.Add(exclude);
                }

                // Adds each policy rule that Contains, using the rule type's equality, does not
                // find in the stored list.
                for (int i = 0; i < includesExcludesList.Count; i++)
                {
                    if (!settings.IncludesExcludes.Contains(includesExcludesList[i]))
                    {
                        settings.IncludesExcludes.Add(includesExcludesList[i]);
                        includeExcludeAdded = true;
                    }
                }

                // The loop walks backwards so that removals do not shift the entries still to be
                // visited. Stored rules absent from the policy are removed unless they are marked
                // IsCustom.
                for (int i = settings.IncludesExcludes.Count - 1; i > -1; i--)
                {
                    if (!includesExcludesList.Contains(settings.IncludesExcludes[i]) && !settings.IncludesExcludes[i].IsCustom)
                    {
                        settings.IncludesExcludes.Remove(settings.IncludesExcludes[i]);
                        includeExcludeRemoved = true;
                    }
                }

                if (includeExcludeAdded)
                {
                    NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.AddNewBackupRules, "", KodoMessageType.Info, NotificationCategory.KodoHistory));
                    policyChanged = true;
                }

                if (includeExcludeRemoved)
                {
                    NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.RemoveBackupRules, "", KodoMessageType.Info, NotificationCategory.KodoHistory));
                    policyChanged = true;
                }

                // The quota is compared with and written to GlobalService.Settings, not to the
                // settings argument.
                if (GlobalService.Settings.QuotaSize != excludePolicy.TotalDataQuota)
                {
                    GlobalService.Settings.QuotaSize = excludePolicy.TotalDataQuota;
                    NotificationService.Instance.SendNotification(new KodoMessageNotification(Resources.QuotaSizeHasBeenChanged, "", KodoMessageType.Info, NotificationCategory.KodoHistory));
                    policyChanged = true;
                }

                // A single RefreshOverview notification follows any of the changes above, however
                // many there were.
                if (policyChanged)
                {
                    NotificationService.Instance.SendNotification(new Notification(NotificationType.RefreshOverview, NotificationCategory.None, false));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on Update Backup Policy:");
                SendLogs();
            }

            return settings;
        }

        /// <summary>
        /// Passes the whole list to the repository's UpdateEntity and does not commit.
        /// </summary>
        public void UpdateFileExtensions(List<FileExtension> fileExtensions)
        {
            ConfigurationRepository.UpdateEntity(fileExtensions);
        }

        public ClientSettings GetClientSettings()
        {
            return ClientSettingsRepository.Get();
        }

        /// <summary>
        /// Uses the same Guid.Empty add-or-update rule as SaveSettings, under its own static lock.
        /// It has no catch, so any error from Commit reaches the caller.
        /// </summary>
        public ClientSettings SaveClientSettings(ClientSettings clientSettings)
        {
            lock (_clientSettingsLocker)
            {
                if (clientSettings.Id == Guid.Empty)
                {
                    clientSettings = ClientSettingsRepository.AddEntity(clientSettings);
                }
                else
                {
                    clientSettings = ClientSettingsRepository.UpdateEntity(clientSettings);
                }

                UnitOfWork.Commit();

                return clientSettings;
            }
        }
    }
}
