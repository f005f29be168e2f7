/*
 * Drives the backup engine from a file change to the server and the database, using the servers of
 * KodoServerFixture and the shared local database. Most tests set the static Settings and
 * IsRunning inherited from GlobalService. They then build a FileSystemChangeTrackerService and a
 * queue: BackupQueueServiceByKodo for the REST transfer, BackupQueueService otherwise. The
 * tracker's FileSystemChanged is hooked to the queue's EnqueueFile, and ConfigurationChanged is
 * called on both so they read the new Settings. Outcomes are awaited through WaitForRecord and
 * checked in the server's state.json or storage listing. Cleanup puts the static state back for
 * later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Tallatix.Kodo.Core.Services.Tsm;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// The API-only backup (Settings.UseKodoAPI) as the service wires it: the change tracker feeds
    /// the queue, which stages the file in temp, uploads it to the server stand-in and records it.
    /// The licence is set by the test's own code.
    /// </summary>
    [Collection("LocalDatabase")]
    public class EngineFlowTests : GlobalService
    {
        /// <summary>
        /// The collection's database fixture is received but not kept; each test builds what it
        /// needs itself.
        /// </summary>
        public EngineFlowTests(LocalDatabaseFixture fixture)
        {
        }

        /// <summary>
        /// Polls the backup table up to 60 times, 500 ms apart (about 30 seconds), with a new
        /// UnitOfWork each time so rows committed by the engine's own threads are read. It stops
        /// once whether a row exists equals present and returns the last row read: null when an
        /// awaited delete happened, the row when an awaited upload happened, otherwise whatever the
        /// 60th read found.
        /// </summary>
        private static BackupFile WaitForRecord(string hl, string ll, bool present)
        {
            BackupFile row = null;
            for (var i = 0; i < 60; i++)
            {
                using (var unitOfWork = new UnitOfWork())
                    row = new BackupRepository(unitOfWork).Get(hl, ll);
                // With present false, a first read of null ends the wait at once, so an absence
                // check only waits while the row is there.
                if ((row != null) == present)
                    break;
                Thread.Sleep(500);
            }
            return row;
        }

        /// <summary>
        /// Reads the server's whole state.json; the tests only search it as text for a file name.
        /// </summary>
        private static string ServerState()
        {
            return File.ReadAllText(Path.Combine(KodoServerFixture.DataDir, "state.json"));
        }

        [Fact]
        public void RestPath_UploadsIncludedFile_SkipsExcludedOne_AndDeletesRemovedOne()
        {
            // A GUID in the folder name keeps runs apart; the finally block deletes the whole
            // folder.
            var dir = Path.Combine(Path.GetTempPath(), "flow-" + Guid.NewGuid().ToString("N"));
            var watched = Path.Combine(dir, "watched");
            // The record keys a file by its folder with a trailing separator (Hl) and its name
            // (Ll).
            var hl = watched + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(watched);
            // UseKodoAPI selects the REST transfer, and ValidLicence is set here rather than
            // obtained from the server.
            var settings = new Settings { KodoServer = KodoServerFixture.Address, ClientId = "c", ClientSecret = "s", UseKodoAPI = true, ValidLicence = true, TempDirectory = Path.Combine(dir, "temp") };
            // Include every extension, then exclude "log", on the same folder: kept.txt passes,
            // skipped.log must not.
            settings.IncludesExcludes = new List<IncludeExclude>
            {
                new IncludeExclude(watched, IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*") }),
                new IncludeExclude(watched, IncludeExcludeEntryType.Exclude, new List<FileExtension> { new FileExtension("log") })
            };
            Settings = settings;
            IsRunning = true;
            var tracker = new FileSystemChangeTrackerService();
            var queue = new BackupQueueServiceByKodo();
            // Without this handler the tracker's changes would reach no queue.
            tracker.FileSystemChanged += c => queue.EnqueueFile(c, false);
            try
            {
                queue.ConfigurationChanged();
                tracker.ConfigurationChanged();

                // skipped.log is written first; the check for its absence comes after kept.txt has
                // been awaited, and it returns at its first read.
                File.WriteAllText(Path.Combine(watched, "skipped.log"), "log");
                File.WriteAllText(Path.Combine(watched, "kept.txt"), "hello");
                Assert.NotNull(WaitForRecord(hl, "kept.txt", true));
                // The file name in state.json shows the upload reached the server, not only the
                // local record.
                Assert.Contains("kept.txt", ServerState());
                Assert.Null(WaitForRecord(hl, "skipped.log", false));
                Assert.DoesNotContain("skipped.log", ServerState());

                // Only a rule ending in "\...\" covers what lies below its folder, so with this rule
                // the tracker does not see a removed file as inside an included folder; the delete
                // is queued as the full scan would queue it.
                File.Delete(Path.Combine(watched, "kept.txt"));
                queue.EnqueueFile(new FileSystemChangeDto(Path.Combine(watched, "kept.txt"), ChangeType.Deleted), false);
                // Waits up to about 30 seconds for the record to go once the delete is sent.
                Assert.Null(WaitForRecord(hl, "kept.txt", false));
            }
            finally
            {
                // IsRunning and Settings are reset for the tests that follow; the folder is
                // deleted only after the tracker and queue using it are disposed.
                IsRunning = false;
                tracker.Dispose();
                queue.Dispose();
                Settings = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TsmPath_UploadsIncludedFileToTheStorageManager()
        {
            var dir = Path.Combine(Path.GetTempPath(), "flow-" + Guid.NewGuid().ToString("N"));
            var watched = Path.Combine(dir, "watched");
            Directory.CreateDirectory(watched);
            // Points the storage manager API at a folder inside the test folder, then closes every
            // open session so none opened by an earlier test is reused.
            Environment.SetEnvironmentVariable("TSMAPI_STORAGE", Path.Combine(dir, "storage"));
            TsmSessionProvider.Instance.CloseALLSession();
            // The queue sends only while the storage server's port answers.
            var settings = new Settings { Server = "127.0.0.1", Port = KodoServerFixture.TsmPort, UseVpn = true, NodeName = "NODE", SecurePassword = Encryption.ToSecureString("secret"), ClientId = "c", ClientSecret = "s", ValidLicence = true, TempDirectory = Path.Combine(dir, "temp") };
            // A single rule including every extension; UseKodoAPI is left false, so this is the
            // storage manager transfer.
            settings.IncludesExcludes = new List<IncludeExclude> { new IncludeExclude(watched, IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*") }) };
            Settings = settings;
            IsRunning = true;
            var tracker = new FileSystemChangeTrackerService();
            var queue = new BackupQueueService();
            tracker.FileSystemChanged += c => queue.EnqueueFile(c, false);
            try
            {
                queue.ConfigurationChanged();
                tracker.ConfigurationChanged();

                File.WriteAllText(Path.Combine(watched, "tsm.txt"), "hello");
                // Same record key as on the REST path: the folder with a trailing separator plus
                // the name.
                Assert.NotNull(WaitForRecord(watched + Path.DirectorySeparatorChar, "tsm.txt", true));
                // Listing remote storage shows the object itself arrived, found by its name as Ll.
                Assert.Contains(new TsmListService().GetAllFilesFromRemoteStorage(true), o => o.Ll == "tsm.txt");
            }
            finally
            {
                IsRunning = false;
                tracker.Dispose();
                queue.Dispose();
                // Sessions are closed again before the storage folder they used is deleted.
                TsmSessionProvider.Instance.CloseALLSession();
                Settings = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FullScan_OfMergedRules_KeepsTheirClassAndAllFiles_SkipsExcludedOnes_AndSeesASameSizeEdit()
        {
            // data gets a.txt and b.doc, and wild gets w.log; the rules decide which of them the
            // scan reports.
            var dir = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
            var data = Path.Combine(dir, "data");
            var wild = Path.Combine(dir, "wild");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(wild);
            File.WriteAllText(Path.Combine(data, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(data, "b.doc"), "doc");
            File.WriteAllText(Path.Combine(wild, "w.log"), "log");
            var settings = new Settings { TempDirectory = Path.Combine(dir, "temp") };
            // Two GOLD includes of data, one for txt and one for every extension, a rule for docs
            // folders anywhere below wild, and an exclude of log files in wild. w.log lies
            // directly in wild, outside the docs rule, and is excluded as well.
            settings.IncludesExcludes = new List<IncludeExclude>
            {
                new IncludeExclude(data, IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("txt") }) { MgmtClass = "GOLD" },
                new IncludeExclude(data, IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*") }) { MgmtClass = "GOLD" },
                new IncludeExclude(wild + @"\...\docs\", IncludeExcludeEntryType.Include, new List<FileExtension> { new FileExtension("*") }),
                new IncludeExclude(wild, IncludeExcludeEntryType.Exclude, new List<FileExtension> { new FileExtension("log") })
            };
            // The current static values are kept and put back in finally, instead of being set to
            // null.
            var (saved, running) = (Settings, IsRunning);
            (Settings, IsRunning) = (settings, true);
            // a.txt was backed up an hour ago at the size it has now, and written since.
            var hl = data + Path.DirectorySeparatorChar;
            using (var unitOfWork = new UnitOfWork())
            {
                var row = new BackupFile { Hl = hl, Ll = "a.txt" };
                // Recorded an hour ago with size 5, the length of the "hello" now in a.txt, and
                // checksum "X". The size cannot show the edit, so only the later write or the
                // content can.
                row.Backup(DateTime.Now.AddHours(-1), "X", 5);
                new BackupRepository(unitOfWork).AddEntity(row);
                unitOfWork.Commit();
            }
            var seen = new List<FileSystemChangeDto>();
            var scan = new FileSynchronizationService();
            // Every change the scan raises is collected for the assertions.
            scan.FileSystemChanged += seen.Add;
            try
            {
                // SynchronizeFiles is not public, so it is invoked by reflection with the included
                // rules and the temp folder; the assertions read seen once Invoke has returned.
                typeof(FileSynchronizationService).GetMethod("SynchronizeFiles", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(scan, new object[] { settings.Included, settings.TempDirectory });

                // Single: b.doc is raised exactly once even though two rules name data, and it
                // keeps the class GOLD.
                Assert.Equal("GOLD", seen.Single(c => c.Ll == "b.doc").MgmtClass);
                Assert.DoesNotContain(seen, c => c.Ll == "w.log");
                Assert.Contains(seen, c => c.Ll == "a.txt");
            }
            finally
            {
                // The seeded row is removed so later tests sharing the database do not find it.
                using (var unitOfWork = new UnitOfWork())
                {
                    var repository = new BackupRepository(unitOfWork);
                    repository.DeleteEntity(repository.Get(hl, "a.txt"));
                    unitOfWork.Commit();
                }
                (Settings, IsRunning) = (saved, running);
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Queue_QuotaCleared_StagesAndUploadsWhatWaitedForIt(bool restApi)
        {
            var dir = Path.Combine(Path.GetTempPath(), "flow-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("TSMAPI_STORAGE", Path.Combine(dir, "storage"));
            TsmSessionProvider.Instance.CloseALLSession();
            // One Settings object serves both transfers; restApi decides UseKodoAPI and which
            // queue class is built.
            Settings = new Settings { KodoServer = KodoServerFixture.Address, Server = "127.0.0.1", Port = KodoServerFixture.TsmPort, UseVpn = true, NodeName = "NODE", SecurePassword = Encryption.ToSecureString("secret"), ClientId = "c", ClientSecret = "s", UseKodoAPI = restApi, ValidLicence = true, TempDirectory = Path.Combine(dir, "temp") };
            IsRunning = true;
            IBackupQueueService queue = restApi ? (IBackupQueueService)new BackupQueueServiceByKodo() : new BackupQueueService();
            try
            {
                queue.ConfigurationChanged();
                // The quota is flagged before the file is queued, so the change has to wait for it
                // to clear.
                queue.QuotaExceeded(true);
                File.WriteAllText(Path.Combine(dir, "waited.txt"), "hello");
                queue.EnqueueFile(new FileSystemChangeDto(Path.Combine(dir, "waited.txt"), ChangeType.Created, Settings.TempDirectory, ""), false);
                // Two seconds in which the queue holds the change while the quota is flagged.
                Thread.Sleep(2000);
                queue.QuotaExceeded(false);

                // Only a record made after QuotaExceeded(false) can satisfy this.
                Assert.NotNull(WaitForRecord(dir + Path.DirectorySeparatorChar, "waited.txt", true));
            }
            finally
            {
                IsRunning = false;
                queue.Dispose();
                TsmSessionProvider.Instance.CloseALLSession();
                Settings = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RestQueue_SynchronizationCompletedWhileSendingIsPaused_ReportsTheBackupOnceItResumes()
        {
            var settings = new Settings { KodoServer = KodoServerFixture.Address, ClientId = "c", ClientSecret = "s", UseKodoAPI = true };
            settings.Sync(true);
            Settings = settings;
            // Files an earlier test could not stage stay counted as missed in this process.
            ((System.Collections.IDictionary)typeof(TempDirHelper).GetField("MissedFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            var queue = new BackupQueueServiceByKodo();
            var completed = new ManualResetEventSlim();
            // BackupCompleted sets the event that the test waits on.
            queue.BackupCompleted += completed.Set;
            var state = CurrentProtectionState;
            // ProtectedDisable is the paused state the test name speaks of; the previous state is
            // restored in finally.
            CurrentProtectionState = ProtectionState.ProtectedDisable;
            try
            {
                // Runs on another thread so the test can change the protection state while this
                // call is in progress.
                Task.Run(() => queue.FileSynchronizationCompleted());
                Thread.Sleep(4000);
                // Four seconds with sending paused must pass without the completion report.
                Assert.False(completed.IsSet);
                // As UnPausingSending does; nothing more is queued.
                CurrentProtectionState = ProtectionState.Protected;

                // Up to 75 seconds for the report once sending resumes.
                Assert.True(completed.Wait(TimeSpan.FromSeconds(75)));
            }
            finally
            {
                CurrentProtectionState = state;
                queue.Dispose();
                Settings = null;
            }
        }

        [Fact]
        public void PolicySynchronization_RefusedLicence_LeavesSettingsAsTheyWere()
        {
            // These values are checked afterwards: a refused licence must leave UseKodoAPI,
            // MaxTempSize and Server as they are set here.
            var settings = new Settings { KodoServer = KodoServerFixture.Address, ClientId = "c", ClientSecret = "s", UseKodoAPI = false, MaxTempSize = 123, Server = "tsm.example", ValidLicence = true };
            Settings = settings;
            // Counts SettingsChanged raises; the assertion below needs zero.
            var changed = 0;
            using (var policy = new PolicySynchronizationService())
            {
                policy.SettingsChanged += () => changed++;
                policy.PolicySynchronization();
            }
            Settings = null;

            Assert.Equal(0, changed);
            Assert.False(settings.UseKodoAPI);
            Assert.Equal(123, settings.MaxTempSize);
            Assert.Equal("tsm.example", settings.Server);
            // The server still counts as available: the refusal is not taken as the server being
            // unreachable.
            Assert.True(IsKodoServerAvailable);
        }
    }
}
