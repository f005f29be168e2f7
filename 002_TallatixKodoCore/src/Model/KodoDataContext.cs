using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;

namespace Tallatix.Kodo.Core.Model
{
    /// <summary>
    /// The local database. Entities leave their unit of work and cross the local API, so they are
    /// plain objects (no proxies, no lazy loading) and the repositories load what is needed.
    /// </summary>
    public class KodoDataContext : DbContext, IKodoDataContext
    {
        public KodoDataContext()
            : base(ApplicationConfigurationManager.ConnectionString)
        {
            Configuration.ProxyCreationEnabled = false;
            Configuration.LazyLoadingEnabled = false;
        }

        public DbSet<Settings> Settings { get; set; }
        public DbSet<BackupEmailSetting> BackupEmailSettings { get; set; }
        public DbSet<BackupFile> BackupFiles { get; set; }
        public DbSet<EmailClientType> EmailClientTypes { get; set; }
        public DbSet<FileExtension> FileExtensions { get; set; }
        public DbSet<IncludeExclude> IncludesExcludes { get; set; }
        public DbSet<TemporaryBackupFile> TemporaryBackupFiles { get; set; }
        public DbSet<MyKodoFile> MyKodoFiles { get; set; }
        public DbSet<MyKodoShare> MyKodoShares { get; set; }
        public DbSet<MyKodoShareFile> MyKodoShareFiles { get; set; }
        public DbSet<MyKodoUserShare> MyKodoUserShares { get; set; }
        public DbSet<MyKodoSettings> MyKodoSettings { get; set; }
        public DbSet<EncryptionSettings> EncryptionSettings { get; set; }
        public DbSet<LogData> LogsData { get; set; }
        public DbSet<EventEntity> EventEntitys { get; set; }
        public DbSet<GlobalShare> GlobalShares { get; set; }
        public DbSet<ClientSettings> ClientSettings { get; set; }
        public DbSet<BmrClientSettings> BmrClientSettings { get; set; }
        public DbSet<BmrExcludedPartition> BmrExcludedPartitions { get; set; }

        /// <summary>
        /// Takes the entity itself or its ObjectStateEntry.
        /// </summary>
        public void Refresh(RefreshMode mode, object entity)
        {
            if (entity is ObjectStateEntry entry)
            {
                entity = entry.Entity;
            }

            ((IObjectContextAdapter)this).ObjectContext.Refresh(mode, entity);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // One extension is shared by many rules and mail clients.
            modelBuilder.Entity<IncludeExclude>().HasMany(i => i.Extensions).WithMany()
                .Map(m => m.ToTable("IncludeExcludeFileExtensions"));
            modelBuilder.Entity<EmailClientType>().HasMany(c => c.Extensions).WithMany()
                .Map(m => m.ToTable("EmailClientTypeFileExtensions"));
            // Mail client ids 0, 1 and 2 are fixed.
            modelBuilder.Entity<EmailClientType>().Property(c => c.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            // The mail, encryption and MyKodo settings share the key of their Settings row.
            modelBuilder.Entity<Settings>().HasOptional(s => s.BackupEmailSetting).WithRequired().WillCascadeOnDelete();
            modelBuilder.Entity<Settings>().HasOptional(s => s.EncryptionSettings).WithRequired().WillCascadeOnDelete();
            modelBuilder.Entity<Settings>().HasOptional(s => s.MyKodoSettings).WithRequired().WillCascadeOnDelete();
            modelBuilder.Entity<Settings>().HasMany(s => s.IncludesExcludes).WithOptional().WillCascadeOnDelete();

            // The SQLite file that stands in for SQL Server Compact has no "image" store type.
            modelBuilder.Entity<Settings>().Property(s => s.UserPhoto).HasColumnType("blob");
        }
    }
}
