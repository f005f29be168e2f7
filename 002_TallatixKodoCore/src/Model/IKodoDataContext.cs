/*
 * Declares the database tables the core reads and writes, as Entity Framework DbSet properties.
 * The interface also extends IDisposable and IEntityFrameworkDataContext, so one object serves the
 * queries and is then disposed. Every set has a setter as well as a getter, so an implementing
 * context can assign them.
 */
namespace Tallatix.Kodo.Core.Model
{
    using System;
    using System.Data.Entity;

    using Tallatix.Kodo.Core.Infrastructure.DataContext;
    using Tallatix.Kodo.Core.Model.Configuration;
    using Tallatix.Kodo.Core.Model.Storage;
    
    public interface IKodoDataContext : IDisposable, IEntityFrameworkDataContext
    {
        DbSet<Settings> Settings { get; set; }
        DbSet<BackupEmailSetting> BackupEmailSettings { get; set; }
        DbSet<BackupFile> BackupFiles { get; set; }
        DbSet<EmailClientType> EmailClientTypes { get; set; }
        DbSet<FileExtension> FileExtensions { get; set; }
        DbSet<IncludeExclude> IncludesExcludes { get; set; }
        DbSet<TemporaryBackupFile> TemporaryBackupFiles { get; set; }
        
        /// <summary>
        /// The MyKodo sets: files, shares, the files within shares, and user shares.
        /// </summary>
        DbSet<MyKodoFile> MyKodoFiles { get; set; }
        DbSet<MyKodoShare> MyKodoShares { get; set; }
        DbSet<MyKodoShareFile> MyKodoShareFiles { get; set; }
        DbSet<MyKodoUserShare> MyKodoUserShares { get; set; }
        
        /// <summary>
        /// Sets for MyKodo settings, encryption settings, log data, events, global shares and
        /// client settings, followed by the two BMR sets.
        /// </summary>
        DbSet<MyKodoSettings> MyKodoSettings { get; set; }
        DbSet<EncryptionSettings> EncryptionSettings { get; set; }
        DbSet<LogData> LogsData { get; set; }
        DbSet<EventEntity> EventEntitys { get; set; }
        DbSet<GlobalShare> GlobalShares { get; set; }
        DbSet<ClientSettings> ClientSettings { get; set; }

        /// <summary>
        /// Settings for backing up BMR
        /// </summary>
        DbSet<BmrClientSettings> BmrClientSettings { get; set; }

        /// <summary>
        /// Partitions excluded from BMR
        /// </summary>
        DbSet<BmrExcludedPartition> BmrExcludedPartitions { get; set; }
    }
}
