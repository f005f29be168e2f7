/*
 * Tests pieces of the engine without the started service. These are how FileSystemChangeDto splits
 * paths, reads checksums and stages temp copies under TempDirHelper's size limit, and FileHelper's
 * shared reads of a file that shrinks. They also cover DriveHelper, the mapper, the change tracker
 * singleton, deployment token parsing and ConnectionSettingsHelper. Each test gets its own folder
 * from the constructor; Dispose sets the static temp size limit back to 0 and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Tallatix.Kodo.Core.Infrastructure.FileSystemTracking;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Model.Configuration;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Domain;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.FileSystem;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Tallatix.TsmApi.Net;
using Xunit;

namespace TallatixKodo.Tests
{
    [Collection("LocalDatabase")]
    public class EngineTests : GlobalService, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives each test a folder of its
        /// own.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

        public EngineTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            TempDirHelper.SetMaxTempSize(0);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes size zero bytes to the file and returns a Created change whose temp folder lies
        /// under the test folder but is not created here.
        /// </summary>
        private FileSystemChangeDto NewChange(string name, int size)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, new byte[size]);
            return new FileSystemChangeDto(path, ChangeType.Created, Path.Combine(_dir, "temp"), "") { Size = size };
        }

        /// <summary>
        /// Base64 of the UTF-8 JSON with its '=' padding cut off, so the processor is given
        /// unpadded input.
        /// </summary>
        private static string Token(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=');
        }

        [Fact]
        public void Change_SplitsPathIntoHlAndLl()
        {
            var change = NewChange("a.txt", 1);

            // Hl keeps the trailing separator; FullName joins Hl and Ll back into the path.
            Assert.Equal(_dir + Path.DirectorySeparatorChar, change.Hl);
            Assert.Equal("a.txt", change.Ll);
            Assert.Equal(Path.Combine(_dir, "a.txt"), change.FullName);
        }

        [Fact]
        public void Change_CheckSumComesFromTheSourceBeforeAnyTempCopy()
        {
            var change = NewChange("b.txt", 3);
            File.WriteAllText(change.FullName, "abc");

            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", change.CheckSum);
            // Reading CheckSum must not create the temp folder: the value is taken from the source
            // file.
            Assert.False(Directory.Exists(change.TemporaryDirectory));
        }

        [Fact]
        public void CopyFileToTemp_KeepsTempFolderWithinItsLimit()
        {
            // A limit of 150: the first 100-byte copy fits, the second would make 200 and is
            // refused without leaving a file, and once the first temp file is deleted 100 fits
            // again.
            TempDirHelper.SetMaxTempSize(150);
            var first = NewChange("c.txt", 100);
            var second = NewChange("d.txt", 100);

            Assert.True(first.CopyFileToTemp());
            Assert.Equal(File.ReadAllBytes(first.FullName), File.ReadAllBytes(first.TemporaryFileName));
            Assert.False(second.CopyFileToTemp());
            Assert.False(File.Exists(second.TemporaryFileName));

            first.DeleteTempFile();
            Assert.False(File.Exists(first.TemporaryFileName));
            Assert.True(second.CopyFileToTemp());
            second.DeleteTempFile();
        }

        [Fact]
        public void SharedFileReads_EndWhenTheFileIsCutShortWhileBeingRead()
        {
            var path = Path.Combine(_dir, "shrinking.bin");
            // The same shrinking-file scenario runs against both readers, each on a freshly
            // written 4 MiB file.
            foreach (var read in new Action<string, Action<byte[]>>[] { FileHelper.ReadSharedFile, FileHelper.ReadThrottleSharedFile })
            {
                File.WriteAllBytes(path, new byte[4 * 1024 * 1024]);
                var calls = 0;
                read(path, chunk =>
                {
                    // Another program cuts the file short after the second chunk.
                    if (++calls == 2)
                        using (var writer = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                            writer.SetLength(0);
                    // The cap of 100 calls turns a read that never ends into a test failure.
                    Assert.True(calls < 100, "the read goes on past the end of the file");
                });
            }
        }

        [Fact]
        public void FreeSpacePercentage_FreeingMoreThanTheDriveHolds_GivesNoneUsed()
        {
            var drive = new DriveInfo(Path.GetPathRoot(_dir));

            // Passing the drive's total size as the amount to free must give 0.
            Assert.Equal(0, DriveHelper.GetAvailableFreeSpacePercentage(drive.Name, drive.TotalSize));
        }

        [Fact]
        public void IsPathToLongForTSM_CountsUtf8Bytes()
        {
            // 200 ASCII letters stay within the limit. 128 characters of U+017C take 256 bytes in
            // UTF-8 and exceed it, so the limit is counted in bytes, not characters. A
            // 1100-character folder name exceeds it too.
            Assert.False(new FileSystemChangeDto(Path.Combine(_dir, new string('a', 200)), ChangeType.Changed).IsPathToLongForTSM());
            Assert.True(new FileSystemChangeDto(Path.Combine(_dir, new string('\u017c', 128)), ChangeType.Changed).IsPathToLongForTSM());
            Assert.True(new FileSystemChangeDto(Path.Combine(new string('d', 1100), "a.txt"), ChangeType.Changed).IsPathToLongForTSM());
        }

        [Fact]
        public void Mapper_StagingRowBecomesChangeWithItsTempFile_AndDriveBecomesFileSpace()
        {
            var row = new TemporaryBackupFile { Hl = _dir + Path.DirectorySeparatorChar, Ll = "g.txt", TemporaryFilePath = "/t/g.tmp", CheckSum = "AB", ChangeType = ChangeType.Deleted };
            var change = row.Map<TemporaryBackupFile, FileSystemChangeDto>(true);
            // A TsmObjectDto for C:\dir maps to file space "C" and an Hl that starts at the folder
            // below the drive.
            var tsmObject = Mapper.Map<TsmObjectDto, TsmObject>(new TsmObjectDto(@"C:\dir", "g.txt", 1, DateTime.Now));

            Assert.Equal("/t/g.tmp", change.TemporaryFileName);
            Assert.Equal(TempFileType.TempFile, change.TempFileType);
            Assert.Equal(ChangeType.Deleted, change.ChangeType);
            Assert.Equal("AB", change.CheckSum);
            Assert.Equal(Path.Combine(_dir, "g.txt"), change.FullName);
            Assert.Equal("C", tsmObject.FileSpace);
            Assert.StartsWith(@"\dir", tsmObject.Hl);
        }

        [Fact]
        public void Tracker_RaisesCreatedFileInIncludedFolder_AlsoAfterDispose()
        {
            var settings = new Settings();
            // A rule ending in "\...\" covers the folder and everything below it.
            settings.IncludesExcludes = new List<IncludeExclude> { new IncludeExclude(_dir + "\\...\\", IncludeExcludeEntryType.Include, false) };
            Settings = settings;
            var seen = new List<string>();
            var signal = new AutoResetEvent(false);
            FileSystemEventHandler handler = (s, e) => { lock (seen) seen.Add(e.FullPath); signal.Set(); };
            FileSystemChangeTracker.Instance.FileSystemChanged += handler;
            try
            {
                foreach (var name in new[] { "e.txt", "f.txt" })
                {
                    // Each pass starts the watchers again; the second pass shows they work after
                    // the Dispose at the end of the first.
                    FileSystemChangeTracker.Instance.UpdateFileWatchers(new List<string>());
                    File.WriteAllText(Path.Combine(_dir, name), "x");
                    var deadline = DateTime.Now.AddSeconds(10);
                    // Waits up to 10 seconds, waking on each handler call or every 500 ms.
                    while (!seen.Contains(Path.Combine(_dir, name)) && DateTime.Now < deadline)
                        signal.WaitOne(500);
                    lock (seen) Assert.Contains(Path.Combine(_dir, name), seen);
                    FileSystemChangeTracker.Instance.Dispose();
                }
            }
            finally
            {
                // The tracker is a singleton shared with later tests, so the handler must be
                // removed.
                FileSystemChangeTracker.Instance.FileSystemChanged -= handler;
                Settings = null;
            }
        }

        [Fact]
        public void DeploymentToken_WellFormed_GivesServerAndUser()
        {
            var processor = new DeploymentTokenProcessor(Token("{\"kodoServer\":\"127.0.0.1:5443\",\"userName\":\"jdoe\"}"));

            Assert.True(processor.IsTokenValid());
            Assert.Equal("127.0.0.1:5443", processor.GetKodoServerToken());
            Assert.Equal("jdoe", processor.GetUserNameFromToken());
        }

        [Theory]
        [InlineData("not base64 at all!")]
        [InlineData("eyJ1c2VyTmFtZSI6Impkb2UifQ")]
        [InlineData("eyJrb2RvU2VydmVyIjoiaHR0cHM6Ly9ob3N0L3gifQ")]
        public void DeploymentToken_Malformed_IsRefused(string token)
        {
            // None of these three strings yields a valid token.
            Assert.False(new DeploymentTokenProcessor(token).IsTokenValid());
        }

        [Fact]
        public void DeploymentAnswer_NamingTheStoredStorageManager_AsksForNoAddressUpdate()
        {
            var stored = new Settings { Server = "127.0.0.1", Port = 1500 };
            var answer = new DeploymentConfirmationResponse { TsmServerAddress = "127.0.0.1", TsmPort = 1500 };

            // The answer names the same address and port as the stored settings, so no update is
            // needed.
            Assert.False(new ConnectionSettingsHelper(stored, answer).IsNoSSLAdressNeedUpdate());
        }
    }
}
