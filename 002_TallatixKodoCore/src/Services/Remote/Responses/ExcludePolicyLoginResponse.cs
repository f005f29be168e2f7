using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// <summary>
    /// Policy settings delivered with the sign-in response. The weekday helpers below read
    /// EmailFreqWeekdays by index, with index 0 as Monday and index 6 as Sunday.
    /// </summary>
    public class ExcludePolicyLoginResponse
    {
        [Newtonsoft.Json.JsonProperty("bandwidthSettingsModificationAllowed")]
        public bool BandwidthSettingsModificationAllowed { get; set; }
        [Newtonsoft.Json.JsonProperty("bmrEnabled")]
        public bool BmrEnabled { get; set; }
        [Newtonsoft.Json.JsonProperty("bmrExcludedPaths")]
        public List<string> BmrExcludedPaths { get; set; }
        /// <summary>
        /// The unit and the range are set by the server. The value is passed through as received.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("bmrRetentionPeriod")]
        public long BmrRetentionPeriod { get; set; }

        [Newtonsoft.Json.JsonProperty("bmrRetentionVersions")]
        public int BmrRetentionVersions { get; set; }

        [Newtonsoft.Json.JsonProperty("compEnabled")]
        public bool CompEnabled { get; set; }

        [Newtonsoft.Json.JsonProperty("dedupCacheFolder")]
        public string DedupCacheFolder { get; set; }

        /// <summary>
        /// A missing key leaves this at zero, because the property is a non-nullable int.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("dedupCacheSize")]
        public int DedupCacheSize { get; set; }

        [Newtonsoft.Json.JsonProperty("dedupEnabled")]
        public bool DedupEnabled { get; set; }

        [Newtonsoft.Json.JsonProperty("emailBackupNotes")]
        public bool EmailBackupNotes { get; set; }

        [Newtonsoft.Json.JsonProperty("emailBackupOutlook")]
        public bool EmailBackupOutlook { get; set; }

        /// <summary>
        /// Kept as a raw int64 from the server. Nothing in this class converts it to a time of day.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("emailBackupTime")]
        public long EmailBackupTime { get; set; }

        [Newtonsoft.Json.JsonProperty("emailCopyToTemp")]
        public bool EmailCopyToTemp { get; set; }

        /// <summary>
        /// Seven flags, Monday first. Any index the list does not reach counts as false in the
        /// ShouldBackupEmailOn helpers.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("emailFreqWeekdays")]
        public List<bool> EmailFreqWeekdays { get; set; }

        [Newtonsoft.Json.JsonProperty("encEnabled")]
        public bool EncEnabled { get; set; }

        [Newtonsoft.Json.JsonProperty("encryptionAllowed")]
        public bool EncryptionAllowed { get; set; }

        /// <summary>
        /// Null if the key is absent. Code that iterates this list must check for null first.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("excludes")]
        public List<IncludesExcludesLoginReponse> Excludes { get; set; }

        [Newtonsoft.Json.JsonProperty("fileSizeLimit")]
        public long FileSizeLimit { get; set; }

        [Newtonsoft.Json.JsonProperty("forceAutomaticClientUpdate")]
        public bool ForceAutomaticClientUpdate { get; set; }

        [Newtonsoft.Json.JsonProperty("includes")]
        public List<IncludesExcludesLoginReponse> Includes { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int64
        /// rate limit in bytes per second, can be null-ed at tallatix client side
        /// </summary>

        [Newtonsoft.Json.JsonProperty("maxDownloadSpeed")]
        public long MaxDownloadSpeed { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int32
        /// maximum number of concurrent backup/restore streams
        /// </summary>

        [Newtonsoft.Json.JsonProperty("maxSessions")]
        public int MaxSessions { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int64
        /// rate limit in bytes per second, can be null-ed at tallatix client side
        /// </summary>

        [Newtonsoft.Json.JsonProperty("maxUploadSpeed")]
        public long MaxUploadSpeed { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int64
        /// </summary>
        [Newtonsoft.Json.JsonProperty("modificationTime")]
        public long ModificationTime { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("myKodoAllowFolderSharing")]
        public bool MyKodoAllowFolderSharing { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("myKodoAllowSharingViaLink")]
        public bool MyKodoAllowSharingViaLink { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("myKodoEnabled")]
        public bool MyKodoEnabled { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int64
        /// </summary>
        [Newtonsoft.Json.JsonProperty("myKodoFileLinkMaxLifetime")]
        public long MyKodoFileLinkMaxLifetime { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        ///  </summary>
        [Newtonsoft.Json.JsonProperty("myKodoFileLinkPasswordRequired")]
        public bool MyKodoFileLinkPasswordRequired { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("myKodoFolder")]
        public string MyKodoFolder { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("policyModificationAllowed")]
        public bool PolicyModificationAllowed { get; set; }

        /// <summary>
        /// Reads index 4. If the list is null or has five or fewer entries, the result is false and
        /// no exception is thrown.
        /// </summary>
        public bool ShouldBackupEmailOnFriday
        {
            get
            {
                // The catch swallows the out-of-range exception, so a short or malformed weekday
                // list just means "no email backup" that day.
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[4];
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads index 0. If the list is null or empty, the result is false.
        /// </summary>
        public bool ShouldBackupEmailOnMonday
        {
            get
            {
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[0];
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads index 5. If the list has six or fewer entries, the result is false.
        /// </summary>
        public bool ShouldBackupEmailOnSaturday
        {
            get
            {
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[5];
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads index 6, the last weekday. A list with fewer than seven entries disables Sunday.
        /// </summary>
        public bool ShouldBackupEmailOnSunday
        {
            get
            {
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[6];
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads index 3. If the list has four or fewer entries, the result is false.
        /// </summary>
        public bool ShouldBackupEmailOnThursday
        {
            get
            {
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[3];
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads index 1. If the list has one entry or none, the result is false.
        /// </summary>
        public bool ShouldBackupEmailOnTuesday
        {
            get
            {
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[1];
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads index 2. If the list has two or fewer entries, the result is false.
        /// </summary>
        public bool ShouldBackupEmailOnWednesday
        {
            get
            {
                try
                {
                    return EmailFreqWeekdays != null && EmailFreqWeekdays[2];
                }
                catch
                {
                    return false;
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("tempFolder")]
        public string TempFolder { get; set; }
        /// <summary>
        /// Temp size limit in MB
        /// </summary>

        [Newtonsoft.Json.JsonProperty("tempSizeLimit")]
        public long TempSizeLimit { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int64
        /// total data quota in bytes, data includes backup data and all versions
        /// </summary>

        [Newtonsoft.Json.JsonProperty("totalDataQuota")]
        public long TotalDataQuota { get; private set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// true means client can not create new backup
        /// field will be ignored if field totalDataQuota have value 0
        /// </summary>

        [Newtonsoft.Json.JsonProperty("totalDataQuotaExceeded")]
        public bool TotalDataQuotaExceeded { get; private set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// integer format: int64
        /// warning threshold for total data, usually 90% of totalDataQuota, if true, then client can backup but administrator should be informed
        /// </summary>

        [Newtonsoft.Json.JsonProperty("totalDataWarningThreshold")]
        public long TotalDataWarningThreshold { get; private set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig.
        /// </summary>

        [Newtonsoft.Json.JsonProperty("totalDataWarningThresholdExceeded")]
        public bool TotalDataWarningThresholdExceeded { get; private set; }
        /// <summary>
        /// Backend's host address.
        /// </summary>

        [Newtonsoft.Json.JsonProperty("tsmAddress")]
        public string TsmAddress { get; set; }
        /// <summary>
        /// GET FROM OBJECT detailsConfig
        /// </summary>

        [Newtonsoft.Json.JsonProperty("useVpn")]
        public bool UseVpn { get; set; }
    }
}
