/*
 * Builds one fresh local database for every test class in the "LocalDatabase" collection and
 * checks what the migrations seed and how settings and backup records are saved and found.
 * LocalDatabaseFixture deletes the app data folder, creates and verifies a new file with
 * SqlCeEngine and registers the migration initializer. The schema is built when the first unit of
 * work touches the data context. xUnit gives every class in the collection the same fixture
 * instance and runs those classes one at a time. Their rows therefore build up in one file, so
 * each test here uses its own paths and names.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Starts from no database file and takes the steps of the service's start: SqlCeEngine
    /// creates and verifies the file, and the migration initializer builds the schema on the first
    /// unit of work.
    /// </summary>
    public class LocalDatabaseFixture
    {
        /// <summary>
        /// Runs once per test run, before any test class of the collection is constructed.
        /// </summary>
        public LocalDatabaseFixture()
        {
            MonoWebConfiguration.KeepAppConfig();
            // Removing the whole folder leaves no earlier database file in place, so
            // CreateDatabase starts from nothing.
            if (Directory.Exists(ApplicationConfigurationManager.AppData))
                Directory.Delete(ApplicationConfigurationManager.AppData, true);

            var engine = new SqlCeEngine(ApplicationConfigurationManager.ConnectionString);
            Directory.CreateDirectory(ApplicationConfigurationManager.AppData);
            engine.CreateDatabase();
            // The result is kept rather than thrown so that a test can assert it. A failed check
            // does not stop the fixture.
            Verified = engine.Verify();
            // The initializer is set for the whole AppDomain and does no work yet. Entity
            // Framework runs it on the first use of a KodoDataContext.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<KodoDataContext, Tallatix.Kodo.Model.Migrations.Configuration>());
        }

        public bool Verified { get; }
    }

    /// <summary>
    /// Pairs the collection name with the fixture. This is the same name JobsStorageTests uses, so
    /// that class gets the same database.
    /// </summary>
    [CollectionDefinition("LocalDatabase")]
    public class LocalDatabaseCollection : ICollectionFixture<LocalDatabaseFixture>
    {
    }

    [Collection("LocalDatabase")]
    public class LocalDatabaseTests
    {
        private readonly LocalDatabaseFixture _fixture;

        public LocalDatabaseTests(LocalDatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void FirstUnitOfWorkMigratesTheNewFileAndSeedsIt()
        {
            // Checked here and not in the fixture, so that a failed verification shows up as a
            // failing test.
            Assert.True(_fixture.Verified);
            using (var unitOfWork = new UnitOfWork())
            {
                var repository = new ConfigurationRepository(unitOfWork);
                var clientTypes = repository.GetEmailClientTypes();
                // These three mail client types are seeded. JobsStorageTests sets ClientTypeId 0
                // to switch mail backup off.
                Assert.Equal(new[] { 0, 1, 2 }, clientTypes.Select(c => c.Id).OrderBy(i => i));
                Assert.Contains(clientTypes.Single(c => c.Id == 1).Extensions, e => e.Id == "pst");
                var extensions = repository.GetAllFileExtensions().ToList();
                Assert.Contains(extensions, e => e.Id == "*");
                Assert.All(new[] { "OFFICE", "PHOTO", "MUSIC", "VIDEO" }, t => Assert.Contains(extensions, e => e.Type == t));
            }
            // Verified a second time, after the migration and seed have written to the file.
            Assert.True(new SqlCeEngine(ApplicationConfigurationManager.ConnectionString).Verify());
        }

        [Fact]
        public void SettingsKeepRulesAndSharedExtensionsWhenSavedFromAnotherUnitOfWork()
        {
            Settings settings;
            using (var unitOfWork = new UnitOfWork())
            {
                var service = new ConfigurationService(unitOfWork);
                var any = service.GetAllFileExtensions().Single(e => e.Id == "*");
                settings = new Settings { UserName = "user" };
                // "*" is the stored instance from the store, while "kdx" is a new extension not
                // yet in the store.
                settings.IncludesExcludes.Add(new IncludeExclude(@"C:\Data\", IncludeExcludeEntryType.Include, new List<FileExtension> { any, new FileExtension("kdx") }));
                settings.IncludesExcludes.Add(new IncludeExclude(@"C:\Data\Temp\", IncludeExcludeEntryType.Exclude, new List<FileExtension> { any }));
                settings.BackupEmailSetting = new BackupEmailSetting { ClientTypeId = 1 };
                settings = service.SaveSettings(settings);
            }

            // As the local API sends it: rules replaced by deserialized copies, one dropped, one new.
            var sent = RoundTrip(settings);
            // Drops the exclude rule, which is the second one added.
            sent.IncludesExcludes.RemoveAt(1);
            // A new "*" object, not the stored one. Saving must match it to the existing row by
            // Id.
            sent.IncludesExcludes.Add(new IncludeExclude(@"C:\Docs\", IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*"), new FileExtension("kdx") }));
            settings.IncludesExcludes = sent.IncludesExcludes;
            settings.BackupEmailSetting = sent.BackupEmailSetting;
            // Only the id changes. The assertions expect ClientType to be resolved again from it
            // on reload.
            settings.BackupEmailSetting.ClientTypeId = 2;
            using (var unitOfWork = new UnitOfWork())
            {
                settings = new ConfigurationService(unitOfWork).SaveSettings(settings);
            }

            using (var unitOfWork = new UnitOfWork())
            {
                var stored = new ConfigurationService(unitOfWork).GetSettings();
                Assert.Equal(new[] { @"C:\Data\", @"C:\Docs\" }, stored.IncludesExcludes.Select(i => i.Path).OrderBy(p => p));
                Assert.All(stored.IncludesExcludes, i => Assert.Equal(new[] { "*", "kdx" }, i.Extensions.Select(e => e.Id).OrderBy(e => e)));
                Assert.Equal(2, stored.BackupEmailSetting.ClientType.Id);
                Assert.Contains(stored.BackupEmailSetting.ClientType.Extensions, e => e.Id == "nsf");
                // The dropped rule is deleted from the table, not just left unlinked.
                Assert.Equal(2, unitOfWork.DataContext.IncludesExcludes.Count());
                // Two rules name "kdx", yet it is stored as one shared row.
                Assert.Equal(1, unitOfWork.DataContext.FileExtensions.Count(e => e.Id == "kdx"));
            }
        }

        [Fact]
        public void SettingsTheStoreRefusesAreNotReturnedAsSaved()
        {
            using (var unitOfWork = new UnitOfWork())
            {
                // A mail client type the store does not list.
                var settings = new Settings { UserName = "user", BackupEmailSetting = new BackupEmailSetting { ClientTypeId = 3 } };
                // Only ids 0 to 2 are seeded. The store refuses id 3, and the exception escapes
                // SaveSettings instead of settings coming back as saved.
                Assert.Throws<System.Data.Entity.Infrastructure.DbUpdateException>(() => new ConfigurationService(unitOfWork).SaveSettings(settings));
            }
        }

        [Fact]
        public void BackupRecordsAreFoundByDirectoryAndByName()
        {
            using (var unitOfWork = new UnitOfWork())
            {
                var repository = new BackupRepository(unitOfWork);
                // "C:\PhotosOld\" shares the text prefix "C:\Photos" but is not below that folder.
                foreach (var hl in new[] { @"C:\Photos\", @"C:\Photos\2020\", @"C:\PhotosOld\" })
                {
                    var file = new BackupFile { Hl = hl, Ll = "a.jpg" };
                    file.Backup(DateTime.Now, "sum", 10);
                    repository.AddEntity(file);
                }
                unitOfWork.Commit();
            }

            using (var unitOfWork = new UnitOfWork())
            {
                var repository = new BackupRepository(unitOfWork);
                // A directory given without its trailing separator still finds the record stored
                // with one.
                Assert.Equal(@"C:\Photos\2020\a.jpg", repository.Get(@"C:\Photos\2020", "a.jpg").FullName);
                Assert.Null(repository.Get(@"C:\Photos\", "b.jpg"));
                // Directory and name are matched regardless of case.
                Assert.NotNull(repository.Get(@"c:\photos\", "A.JPG"));
                // Only the exact directory is matched. The "2020" subfolder is left out.
                Assert.Equal(new[] { @"C:\Photos\" }, repository.GetBackupFilesByDirectory(@"C:\Photos\").Select(f => f.Hl));
                // Subfolders are included, but "PhotosOld" is not.
                Assert.Equal(new[] { @"C:\Photos\", @"C:\Photos\2020\" }, repository.GetFilesFromDir(@"C:\Photos").Select(f => f.Hl).OrderBy(h => h));
            }
        }

        [Fact]
        public void CommitRaisesOptimisticConcurrencyForARowAnotherUnitOfWorkDeleted()
        {
            var file = new BackupFile { Hl = @"C:\Gone\", Ll = "a.txt" };
            using (var unitOfWork = new UnitOfWork())
            {
                new BackupRepository(unitOfWork).AddEntity(file);
                unitOfWork.Commit();
            }

            using (var first = new UnitOfWork())
            using (var second = new UnitOfWork())
            {
                // Loaded and tracked by the first unit of work before the row disappears.
                var stale = new BackupRepository(first).Get(@"C:\Gone\", "a.txt");
                var repository = new BackupRepository(second);
                repository.DeleteEntity(repository.Get(@"C:\Gone\", "a.txt"));
                second.Commit();

                stale.Backup(DateTime.Now, "sum", 1);
                new BackupRepository(first).UpdateEntity(stale);
                // The update finds no row to change, so the commit fails with this exception
                // instead of adding the row again.
                var e = Assert.Throws<OptimisticConcurrencyException>(() => first.Commit());
                Assert.Same(stale, e.StateEntries.Single().Entity);
            }
        }

        /// <summary>
        /// DataContractSerializer returns new, untracked instances, as the settings arrive after a
        /// round trip through the local API.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
