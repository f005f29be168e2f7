using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;

namespace Tallatix.Kodo.Core.Repositories
{
    /// <summary>
    /// The settings row with its rules, mail, encryption and MyKodo settings, and the lists of
    /// file extensions and mail client types.
    /// </summary>
    public class ConfigurationRepository : Repository
    {
        public ConfigurationRepository(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        /// <summary>
        /// The whole settings graph, since it is used after the unit of work is gone.
        /// </summary>
        public Settings Get()
        {
            return Query().FirstOrDefault();
        }

        public IQueryable<FileExtension> GetAllFileExtensions()
        {
            return UnitOfWork.DataContext.FileExtensions;
        }

        public List<EmailClientType> GetEmailClientTypes()
        {
            return UnitOfWork.DataContext.EmailClientTypes.Include(c => c.Extensions).ToList();
        }

        public Settings AddEntity(Settings settings)
        {
            if (settings.Id == Guid.Empty)
            {
                settings.Id = Guid.NewGuid();
            }

            foreach (var includeExclude in settings.IncludesExcludes)
            {
                includeExclude.Extensions = StoredExtensions(includeExclude.Extensions);
            }

            UnitOfWork.DataContext.Settings.Add(settings);
            return settings;
        }

        /// <summary>
        /// Saves settings loaded by another unit of work or sent over the local API, whose rules and
        /// mail settings may have been replaced by new objects. Rules are matched by Id: new ones
        /// are added, missing ones deleted; extensions and mail client types are taken from the
        /// stored rows.
        /// </summary>
        public Settings UpdateEntity(Settings settings)
        {
            // Settings loaded by this unit of work are compared with the stored rows as well.
            foreach (var entry in Context.ChangeTracker.Entries().Where(e => !(e.Entity is FileExtension || e.Entity is EmailClientType)).ToList())
            {
                entry.State = EntityState.Detached;
            }

            var stored = Query().Single(s => s.Id == settings.Id);
            Context.Entry(stored).CurrentValues.SetValues(settings);

            foreach (var includeExclude in stored.IncludesExcludes.Where(s => !settings.IncludesExcludes.Any(i => i.Id == s.Id)).ToList())
            {
                stored.IncludesExcludes.Remove(includeExclude);
                UnitOfWork.DataContext.IncludesExcludes.Remove(includeExclude);
            }

            foreach (var includeExclude in settings.IncludesExcludes)
            {
                var target = stored.IncludesExcludes.FirstOrDefault(s => s.Id == includeExclude.Id && s.Id > 0);
                var extensions = StoredExtensions(includeExclude.Extensions);
                if (target == null)
                {
                    target = includeExclude;
                    stored.IncludesExcludes.Add(target);
                }
                else
                {
                    Context.Entry(target).CurrentValues.SetValues(includeExclude);
                }

                target.Extensions.Clear();
                target.Extensions.AddRange(extensions);
            }

            if (settings.BackupEmailSetting != null)
            {
                settings.BackupEmailSetting.SettingsId = stored.Id;
                if (settings.BackupEmailSetting.ClientTypeId != null)
                {
                    settings.BackupEmailSetting.ClientType = UnitOfWork.DataContext.EmailClientTypes.Find(settings.BackupEmailSetting.ClientTypeId);
                }

                if (stored.BackupEmailSetting == null)
                {
                    stored.BackupEmailSetting = settings.BackupEmailSetting;
                }
                else
                {
                    Context.Entry(stored.BackupEmailSetting).CurrentValues.SetValues(settings.BackupEmailSetting);
                }
            }

            if (settings.EncryptionSettings != null)
            {
                settings.EncryptionSettings.SettingsId = stored.Id;
                if (stored.EncryptionSettings == null)
                {
                    stored.EncryptionSettings = settings.EncryptionSettings;
                }
                else
                {
                    Context.Entry(stored.EncryptionSettings).CurrentValues.SetValues(settings.EncryptionSettings);
                }
            }

            if (settings.MyKodoSettings != null)
            {
                settings.MyKodoSettings.SettingsId = stored.Id;
                if (stored.MyKodoSettings == null)
                {
                    stored.MyKodoSettings = settings.MyKodoSettings;
                }
                else
                {
                    Context.Entry(stored.MyKodoSettings).CurrentValues.SetValues(settings.MyKodoSettings);
                }
            }

            return settings;
        }

        /// <summary>
        /// Adds the extensions not stored yet and updates the others.
        /// </summary>
        public void UpdateEntity(List<FileExtension> fileExtensions)
        {
            foreach (var fileExtension in fileExtensions)
            {
                var stored = UnitOfWork.DataContext.FileExtensions.Find(fileExtension.Id);
                if (stored == null)
                {
                    UnitOfWork.DataContext.FileExtensions.Add(fileExtension);
                }
                else
                {
                    Context.Entry(stored).CurrentValues.SetValues(fileExtension);
                }
            }
        }

        private IQueryable<Settings> Query()
        {
            return UnitOfWork.DataContext.Settings
                .Include(s => s.IncludesExcludes.Select(i => i.Extensions))
                .Include(s => s.BackupEmailSetting.ClientType.Extensions)
                .Include(s => s.EncryptionSettings)
                .Include(s => s.MyKodoSettings);
        }

        /// <summary>
        /// The tracked extension with each Id, so that a shared extension is not inserted twice.
        /// </summary>
        private List<FileExtension> StoredExtensions(IEnumerable<FileExtension> extensions)
        {
            var stored = new List<FileExtension>();
            foreach (var extension in extensions.ToList())
            {
                var fileExtension = UnitOfWork.DataContext.FileExtensions.Find(extension.Id);
                if (fileExtension == null)
                {
                    fileExtension = UnitOfWork.DataContext.FileExtensions.Add(extension);
                }

                stored.Add(fileExtension);
            }

            return stored;
        }
    }
}
