/*
 * Holds one email backup schedule as an entity that is both stored and serialized: which email
 * client's files to back up, at what time, on which weekdays or monthly day, and whether to copy
 * to temp. The policy constructor maps a server policy response onto these fields and picks the
 * client type from a supplied list. GetEmailFiles builds one case-insensitive pattern from the
 * client type's extensions and streams the matching files from the fixed drives. IsDayForBackup
 * checks today against Frequency and the weekday flags. The seven weekday properties are views
 * over the single Days flag value, which is the only form that is stored, compared and hashed.
 */
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Model.Configuration
{
    [Table("BackupEmailSettings")]
    [DataContract]
    public class BackupEmailSetting : DomainEntity, IEquatable<BackupEmailSetting>
    {
        public BackupEmailSetting()
        {
            // Defaults come from Initialize, which deserialization also calls, so both paths start
            // from the same values.
            Initialize();
        }

        public BackupEmailSetting(ExcludePolicyLoginResponse excludePolicy, List<EmailClientType> clientType)
        {
            // Initialize runs first, so Frequency stays Daily and DayOfMonth stays 1; the policy
            // sets only client type, time, weekdays and CopyToTemp.
            Initialize();

            // If both flags are set, the first branch wins; if neither is set, client type 0 is
            // chosen.
            if (excludePolicy.EmailBackupOutlook == true)
            {
                ClientTypeId = 1;
                // SingleOrDefault leaves ClientType null when the list has no entry with this Id,
                // while ClientTypeId is still set; it throws if the list holds two entries with
                // that Id.
                ClientType = clientType.SingleOrDefault(c => c.Id == 1);
            }
            else if (excludePolicy.EmailBackupNotes == true)
            {
                ClientTypeId = 2;
                ClientType = clientType.SingleOrDefault(c => c.Id == 2);
            }
            else
            {
                ClientTypeId = 0;
                ClientType = clientType.SingleOrDefault(c => c.Id == 0);
            }

            BackupTime = DateTimeHelper.ConvertMilisecondToDateTime(excludePolicy.EmailBackupTime);
            // Each of these setters sets or clears one bit of Days, so the seven lines together
            // rebuild the whole weekday mask from the policy.
            IsMondaySelected = excludePolicy.ShouldBackupEmailOnMonday;
            IsTuesdaySelected = excludePolicy.ShouldBackupEmailOnTuesday;
            IsWednesdaySelected = excludePolicy.ShouldBackupEmailOnWednesday;
            IsThursdaySelected = excludePolicy.ShouldBackupEmailOnThursday;
            IsFridaySelected = excludePolicy.ShouldBackupEmailOnFriday;
            IsSaturdaySelected = excludePolicy.ShouldBackupEmailOnSaturday;
            IsSundaySelected = excludePolicy.ShouldBackupEmailOnSunday;

            CopyToTemp = excludePolicy.EmailCopyToTemp;
        }

        /// <summary>
        /// Lazily walks every directory on every fixed drive, entering no link (reparse point), so
        /// nothing is scanned until the result is enumerated, and each enumeration scans again.
        /// ClientType must be loaded, or this throws when enumeration starts.
        /// </summary>
        public IEnumerable<string> GetEmailFiles()
        {
            // Each glob such as "*.abc" loses its star, is regex-escaped and anchored at the end,
            // and the pieces are joined with "|": "*.abc" and "*.xyz" give "\.abc$|\.xyz$",
            // matched ignoring case. An empty extension list leaves the pattern empty, which
            // matches every file name.
            var pattern = ClientType.Extensions.Select(e => e.Extension).Aggregate(string.Empty, (x, y) => (x.Length > 0 ? x.Replace("*", string.Empty) + "|" : x.Replace("*", string.Empty)) + Regex.Escape(y.Replace("*", string.Empty)) + "$");
            // Drives are listed when enumeration starts, so a drive that appears later is picked
            // up by the next enumeration.
            var directories = new List<string>(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName));
            var regEx = new Regex(pattern, RegexOptions.IgnoreCase);

            foreach (var directory in directories)
            {
                var subDirectories = DirectoryHelper.GetDirectories(directory, true, d => new DirectoryInfo(d).Attributes.HasFlag(FileAttributes.ReparsePoint));

                foreach (var subDirectory in subDirectories)
                {
                    // Each file is yielded as soon as it is found, so a caller that stops early
                    // never scans the remaining directories.
                    var files = DirectoryHelper.GetFiles(subDirectory, regEx);

                    foreach (var file in files)
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Works in local time. Daily returns false only when the flag for today's weekday is
        /// clear. FirstDayOfMonth passes only on day 1. LastDayOfMonth compares the day with
        /// DaysInMonth, so in a 30-day month only day 30 passes, and February follows leap years.
        /// Any other Frequency value returns true, and DayOfMonth is not consulted.
        /// </summary>
        public bool IsDayForBackup()
        {
            var now = DateTime.Now;

            if (Frequency == FrequencyType.Daily)
            {
                if (now.DayOfWeek == DayOfWeek.Monday && !IsMondaySelected)
                {
                    return false;
                }
                else if (now.DayOfWeek == DayOfWeek.Tuesday && !IsTuesdaySelected)
                {
                    return false;
                }
                else if (now.DayOfWeek == DayOfWeek.Wednesday && !IsWednesdaySelected)
                {
                    return false;
                }
                else if (now.DayOfWeek == DayOfWeek.Thursday && !IsThursdaySelected)
                {
                    return false;
                }
                else if (now.DayOfWeek == DayOfWeek.Friday && !IsFridaySelected)
                {
                    return false;
                }
                else if (now.DayOfWeek == DayOfWeek.Saturday && !IsSaturdaySelected)
                {
                    return false;
                }
                else if (now.DayOfWeek == DayOfWeek.Sunday && !IsSundaySelected)
                {
                    return false;
                }
            }
            else if (Frequency == FrequencyType.FirstDayOfMonth && now.Day != 1)
            {
                return false;
            }
            else if (Frequency == FrequencyType.LastDayOfMonth && DateTime.DaysInMonth(now.Year, now.Month) != now.Day)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Data-contract deserialization runs no constructor, so this sets the defaults before
        /// members are read. CopyToTemp has no DataMember and therefore stays true on every
        /// deserialized copy.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            Initialize();
        }

        private void Initialize()
        {
            // The default backup time is noon, placed on a fixed date.
            BackupTime = new DateTime(2000, 1, 1).AddHours(12);
            ClientTypeId = 0;
            CopyToTemp = true;
            Frequency = FrequencyType.Daily;
            DayOfMonth = 1;
        }

        /// <summary>
        /// Compares only the schedule fields. SettingsId, IsCustom and the ClientType object are
        /// ignored, so rows with different keys but the same schedule are equal. MgmtClass is
        /// compared ordinally and case-sensitively.
        /// </summary>
        public bool Equals(BackupEmailSetting other)
        {
            if (this.BackupTime != other.BackupTime)
            {
                return false;
            }

            if (this.CopyToTemp != other.CopyToTemp)
            {
                return false;
            }

            if (this.Frequency != other.Frequency)
            {
                return false;
            }

            if (this.Days != other.Days)
            {
                return false;
            }

            if (this.DayOfMonth != other.DayOfMonth)
            {
                return false;
            }

            if (this.ClientTypeId != other.ClientTypeId)
            {
                return false;
            }

            if (this.MgmtClass != other.MgmtClass)
            {
                return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is BackupEmailSetting target))
            {
                return false;
            }

            return Equals(target);
        }

        // Same algorithm as generated in ReSharper
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing in a
            // checked build. It hashes exactly the fields Equals compares, so equal settings get
            // equal hashes.
            unchecked
            {
                var hashCode = this.BackupTime.GetHashCode();
                hashCode = (hashCode * 397) ^ this.CopyToTemp.GetHashCode();
                hashCode = (hashCode * 397) ^ this.Frequency.GetHashCode();
                hashCode = (hashCode * 397) ^ this.Days.GetHashCode();
                hashCode = (hashCode * 397) ^ this.DayOfMonth.GetHashCode();
                hashCode = (hashCode * 397) ^ this.ClientTypeId.GetHashCode();
                hashCode = (hashCode * 397) ^ (this.MgmtClass != null ? this.MgmtClass.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Not assigned by any constructor here; the caller must set it.
        /// </summary>
        [Key]
        [DataMember]
        public Guid SettingsId { get; set; }

        /// <summary>
        /// Nullable foreign key to the client type; every constructor here sets it, to 0 by
        /// default.
        /// </summary>
        [DataMember]
        public int? ClientTypeId { get; set; }

        [ForeignKey("ClientTypeId")]
        [DataMember]
        public virtual EmailClientType ClientType { get; set; }

        [DataMember]
        public DateTime BackupTime { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is left out of data-contract serialization while
        /// still being a column under the default mapping.
        /// </summary>
        public bool CopyToTemp { get; set; }

        [DataMember]
        public FrequencyType Frequency { get; set; }

        [DataMember]
        public int? DayOfMonth { get; set; }

        [DataMember]
        [StringLength(50)]
        public string MgmtClass { get; set; }

        [DataMember]
        public bool IsCustom { get; set; }

        /// <summary>
        /// The only stored form of the weekday choice; the Is...Selected properties below are
        /// unmapped views over its bits.
        /// </summary>
        [DataMember]
        public BackupDays Days { get; set; }

        [NotMapped]
        public bool IsMondaySelected
        {
            // True when the Monday bit is set, whatever the other bits are; the setter changes
            // only that one bit, and the other six properties follow the same pattern.
            get { return (Days & BackupDays.Monday) == BackupDays.Monday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Monday;
                }
                else
                {
                    Days &= ~BackupDays.Monday;
                }
            }
        }

        [NotMapped]
        public bool IsTuesdaySelected
        {
            get { return (Days & BackupDays.Tuesday) == BackupDays.Tuesday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Tuesday;
                }
                else
                {
                    Days &= ~BackupDays.Tuesday;
                }
            }
        }

        [NotMapped]
        public bool IsWednesdaySelected
        {
            get { return (Days & BackupDays.Wednesday) == BackupDays.Wednesday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Wednesday;
                }
                else
                {
                    Days &= ~BackupDays.Wednesday;
                }
            }
        }

        [NotMapped]
        public bool IsThursdaySelected
        {
            get { return (Days & BackupDays.Thursday) == BackupDays.Thursday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Thursday;
                }
                else
                {
                    Days &= ~BackupDays.Thursday;
                }
            }
        }

        [NotMapped]
        public bool IsFridaySelected
        {
            get { return (Days & BackupDays.Friday) == BackupDays.Friday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Friday;
                }
                else
                {
                    Days &= ~BackupDays.Friday;
                }
            }
        }

        [NotMapped]
        public bool IsSaturdaySelected
        {
            get { return (Days & BackupDays.Saturday) == BackupDays.Saturday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Saturday;
                }
                else
                {
                    Days &= ~BackupDays.Saturday;
                }
            }
        }

        [NotMapped]
        public bool IsSundaySelected
        {
            get { return (Days & BackupDays.Sunday) == BackupDays.Sunday; }
            set
            {
                if (value)
                {
                    Days |= BackupDays.Sunday;
                }
                else
                {
                    Days &= ~BackupDays.Sunday;
                }
            }
        }
    }
}
