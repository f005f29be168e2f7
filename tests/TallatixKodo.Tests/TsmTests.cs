/*
 * Tests backup, listing, restore, delete and session pooling through the TsmApi library, whose
 * store lives in the folder named by TSMAPI_STORAGE. Each test instance gets its own temp folder
 * and a random key and IV. The constructor and Dispose both close every session, so no open
 * session is left on an earlier store. Backup writes a file under data, copies it to the change's
 * temporary file and backs it up, plain or encrypted; most tests then look the file up through
 * TsmListService before restoring or deleting it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Tsm;
using Tallatix.TsmApi.Net;
using Xunit;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Backup, listing, restore and delete through the storage-manager stand-in, kept in a temp folder.
    /// </summary>
    [Collection("LocalDatabase")]
    public class TsmTests : GlobalService, IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test has an empty store, and
        /// Single() on the listing sees only its own backups.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "TsmTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// GenerateIV with 32 gives a 32-byte key; the IV uses the method's default length.
        /// </summary>
        private readonly byte[] _key = CryptographyHelper.GenerateIV(32);

        private readonly byte[] _iv = CryptographyHelper.GenerateIV();

        public TsmTests()
        {
            // Set before the sessions are closed, so that sessions opened afterwards can only be
            // on this test's store.
            Environment.SetEnvironmentVariable("TSMAPI_STORAGE", Path.Combine(_dir, "storage"));
            TsmSessionProvider.Instance.CloseALLSession();
            Settings = new Settings { Server = "127.0.0.1", NodeName = "NODE", SecurePassword = Encryption.ToSecureString("secret") };
        }

        public void Dispose()
        {
            TsmSessionProvider.Instance.CloseALLSession();
            // Sessions are closed before the folder and its store are deleted recursively.
            Directory.Delete(_dir, true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        [InlineData(true, 512 * 1024)]
        public async Task BackedUpFile_IsListedAndRestoredByteForByte(bool encrypted, int length = 600000)
        {
            // Each byte is i*7 cut to 8 bits (i=37 gives 259, stored as 3), so a shifted or
            // cut-off restore does not match.
            var data = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
            var change = Backup(data, encrypted);

            var listed = new TsmListService().GetAllFilesFromRemoteStorage(true).Single();
            Assert.Equal(change.FullName, listed.FullName);
            Assert.Equal(change.BackupDate, listed.BackupDate);

            long progress = 0;
            var target = Path.Combine(_dir, "restored.bin");
            var restore = new TsmRestoreService();
            // The encrypted restore uses the key and IV from the backup. The callback adds up the
            // byte counts it reports.
            var size = await (encrypted
                ? restore.RestoreEncryptedObject(listed, listed.TsmBackupDate, target, _key, _iv, i => progress += i)
                : restore.RestoreObject(listed, listed.TsmBackupDate, target, i => progress += i));

            Assert.Equal(data, File.ReadAllBytes(target));
            // Both lengths are whole multiples of 16 (600000 = 37500 × 16, 524288 = 32768 × 16),
            // and the encrypted object is exactly one 16-byte block longer than the data.
            Assert.Equal(data.Length + (encrypted ? 16 : 0), size);
            Assert.Equal(size, progress);
        }

        [Fact]
        public async Task EncryptedRestore_WithWrongKey_FailsAndLeavesNoFile()
        {
            Backup(new byte[1000], true);
            var listed = new TsmListService().GetAllFilesFromRemoteStorage(true).Single();
            var target = Path.Combine(_dir, "restored.bin");

            // A fresh random key replaces _key, so decryption fails with a BouncyCastle
            // CryptoException, and the partly written target must be removed.
            await Assert.ThrowsAnyAsync<CryptoException>(() => new TsmRestoreService()
                .RestoreEncryptedObject(listed, null, target, CryptographyHelper.GenerateIV(32), _iv, null));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void RestoreService_GivesMinusOneAfterRetries_WhenNoVersionExists()
        {
            long progress = 0;
            var missing = new TsmObjectDto(Path.Combine(_dir, "data"), "none.bin", 0, DateTime.Now);

            // A missing object with a retry count of 2 gives -1, and the progress callback is
            // never called.
            Assert.Equal(-1, new RestoreService().RestoreObject(missing, null, Path.Combine(_dir, "restored.bin"), 2, i => progress += i));
            Assert.Equal(0, progress);
        }

        [Fact]
        public void RestoreService_WithNoProgressCallback_GivesMinusOneAfterRetries()
        {
            var missing = new TsmObjectDto(Path.Combine(_dir, "data"), "none.bin", 0, DateTime.Now);
            var target = Path.Combine(_dir, "restored.bin");

            Assert.Equal(-1, new RestoreService().RestoreObject(missing, null, target, 2, null));
            // The workstation variant takes the server, node and password as arguments and also
            // gives -1, here without a callback.
            Assert.Equal(-1, new RestoreService().RestoreObjectFromWorkstation("127.0.0.1", "NODE", "secret", missing, null, target, 2, null));
        }

        [Fact]
        public async Task CancelledRestore_StopsAndLeavesNoFile()
        {
            Backup(new byte[600000], false);
            var listed = new TsmListService().GetAllFilesFromRemoteStorage(true).Single();
            var target = Path.Combine(_dir, "restored.bin");

            // The callback cancels on the first progress report through a second
            // TsmRestoreService, and that cancel still stops this restore.
            var size = await new TsmRestoreService().RestoreObject(listed, null, target, i => new TsmRestoreService().CancelRestoring());

            // Fewer than the full 600000 bytes were counted, and the partial file was removed.
            Assert.True(size < 600000);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void DeletedFile_IsGoneFromCurrentListingButKeptAsVersion()
        {
            var change = Backup(new byte[100], false);
            var listed = new TsmListService().GetAllFilesFromRemoteStorage(true).Single();

            // After the delete, the current listing is empty, but the version list still holds the
            // backup with the same date.
            new TsmDeleteService().DeleteObject(new TsmObjectDto(change.Hl, change.Ll, change.Size, change.BackupDate));

            Assert.Empty(new TsmListService().GetAllFilesFromRemoteStorage(true));
            Assert.Equal(listed.TsmBackupDate, new TsmListService().GetAvailableBackupVersions(listed).Single().TsmBackupDate);
        }

        [Fact]
        public void WorkstationFilePage_WithDeletedFilesShown_HoldsOnlyThatPage()
        {
            var first = Backup(new byte[10], false, "a.bin");
            Backup(new byte[10], false, "b.bin");
            Backup(new byte[10], false, "c.bin");
            var list = new TsmListService();

            // Arguments: path "/", the file's Hl, a point in time, server, node, password, true to
            // show deleted files, page size 2 and page number 1.
            var page = list.GetFileFromWorkstation("/", first.Hl, DateTime.Now, "127.0.0.1", "NODE", "secret", true, 2, 1);
            Assert.Equal(2, page.Count);
            Assert.DoesNotContain(page, o => o.IsDeleted);
            // Page 2 holds the one remaining file, so the two pages together give all three names
            // exactly once.
            Assert.Equal(new[] { "a.bin", "b.bin", "c.bin" }, page.Concat(list.GetFileFromWorkstation("/", first.Hl, DateTime.Now, "127.0.0.1", "NODE", "secret", true, 2, 2)).Select(o => o.Ll).OrderBy(n => n));
        }

        [Fact]
        public void Delete_FailingWithAnErrorOfTheStorageManager_IsSentAgainAndKeepsTheRecord()
        {
            var change = Backup(new byte[100], false);
            using (var unitOfWork = new UnitOfWork())
            {
                var repository = new BackupRepository(unitOfWork);
                // Saves the backup's record as a backed-up row, then deletes the local file so the
                // change below is a deletion.
                var row = change.Map<FileSystemChangeDto, BackupFile>(true);
                row.Backup(change.BackupDate, change.CheckSum, change.Size);
                repository.AddEntity(row);
                unitOfWork.Commit();
                File.Delete(change.FullName);
                // The storage manager fails with an error of its own: the stand-in's store cannot be written.
                TsmSessionProvider.Instance.CloseALLSession();
                // A plain file named down means down/storage can never be created, so the storage
                // manager fails once new sessions are opened on that path.
                File.WriteAllText(Path.Combine(_dir, "down"), "");
                Environment.SetEnvironmentVariable("TSMAPI_STORAGE", Path.Combine(_dir, "down", "storage"));

                // The failed delete makes TrySendToRemoteStorage return false, and the record
                // stays in the database.
                Assert.False(new BackupService(unitOfWork).TrySendToRemoteStorage(new FileSystemChangeDto(change.FullName, ChangeType.Deleted)));
                Assert.NotNull(repository.Get(change.Hl, change.Ll));
                // The row is removed by hand, so the shared database is left as it was.
                repository.DeleteEntity(row);
                unitOfWork.Commit();
            }
        }

        [Fact]
        public void Backup_WhoseRecordCannotBeSaved_IsSentAgain()
        {
            var path = Path.Combine(_dir, "data", "b.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[100]);
            // The backup reads from the change's temporary file, so the file is copied there
            // first.
            var change = new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), null, 100, File.GetLastWriteTime(path));
            Directory.CreateDirectory(change.TemporaryDirectory);
            File.Copy(path, change.TemporaryFileName);
            using (var unitOfWork = new UnitOfWork())
            using (var writer = new System.Data.SqlServerCe.SqlCeConnectionFactory().CreateConnection(ApplicationConfigurationManager.ConnectionString))
            using (var command = writer.CreateCommand())
            {
                // Another writer holds the database while the file is sent, past the commit's time-out.
                ((System.Data.SQLite.SQLiteConnection)((System.Data.Entity.DbContext)unitOfWork.DataContext).Database.Connection).DefaultTimeout = 1;
                // BEGIN IMMEDIATE takes SQLite's write lock on this second connection, so the unit
                // of work's commit, with its 1-second time-out, cannot write.
                writer.Open();
                command.CommandText = "BEGIN IMMEDIATE";
                command.ExecuteNonQuery();

                // The record cannot be committed, so the result is false. The rollback then frees
                // the lock for the check below.
                Assert.False(new BackupService(unitOfWork).TrySendToRemoteStorage(change));
                command.CommandText = "ROLLBACK";
                command.ExecuteNonQuery();
            }
            // A new unit of work finds no record for the file.
            using (var unitOfWork = new UnitOfWork())
                Assert.Null(new BackupRepository(unitOfWork).Get(change.Hl, change.Ll));
        }

        [Fact]
        public void SessionPool_HoldsAtMostMaxSessionsAndReusesFreedOnes()
        {
            // With one session allowed, a second GetSession while the first is held throws
            // TsmException.
            Settings.MaxSessions = 1;
            var provider = TsmSessionProvider.Instance;
            var session = provider.GetSession(false);

            Assert.Throws<TsmException>(() => provider.GetSession(false));
            provider.FreeSession(session);
            // A freed session goes back to the pool and is handed out again as the same object.
            Assert.Same(session, provider.GetSession(false));
            provider.CloseSession(session);
            // CloseSession takes null without throwing. After the close, GetSession(true) builds a
            // new session.
            provider.CloseSession(null);
            var other = provider.GetSession(true);
            Assert.NotSame(session, other);
            provider.FreeSession(other);
        }

        /// <summary>
        /// Writes data to data/name and builds a Created change with its temporary copy, then backs
        /// it up. The change is returned so tests can compare its name, date, Hl and Ll.
        /// </summary>
        private FileSystemChangeDto Backup(byte[] data, bool encrypted, string name = "a.bin")
        {
            var path = Path.Combine(_dir, "data", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            var change = new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), null, data.Length, File.GetLastWriteTime(path));
            Directory.CreateDirectory(change.TemporaryDirectory);
            File.Copy(path, change.TemporaryFileName);
            var backup = new TsmBackupService();
            if (encrypted)
                backup.BackupAndEncryptObject(change, _key, _iv);
            else
                backup.BackupObject(change);
            return change;
        }
    }
}
