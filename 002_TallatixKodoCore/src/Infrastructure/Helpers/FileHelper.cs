/*
 * Groups file helpers for backup work: size and checksum queries, lock and readiness checks,
 * attribute clearing, and chunked readers that hand each chunk to a callback. The readers come in
 * plain, encrypted and throttled forms. The snapshot forms take a caller-supplied stream bounded
 * by a given size, and the shared forms open a file by name with sharing that lets other processes
 * keep writing or deleting. Throttled readers size their buffer with ReadSizeIncludeThrottle,
 * which reads the upload limit from GlobalService. Every reader copies just the bytes read before
 * each callback, so callbacks may keep the arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using Tallatix.Kodo.Core.Infrastructure.Extensions;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Streams;
using Org.BouncyCastle.Crypto.IO;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class FileHelper
    {

        /// <summary>
        /// Win32 call reading the size of an open file handle, used by GetFileSize.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool GetFileSizeEx(IntPtr hFile, out long size);


        /// <summary>
        /// Rounds up to whole kilobytes of 1024 bytes: 1500 bytes gives 1.46, reported as "2 KB",
        /// and 1 byte gives "1 KB". Zero takes its own branch and uses the culture's two-decimal
        /// number format, e.g. "0.00 KB" under an English culture.
        /// </summary>
        public static string ConvertBytesToKb(long bytes)
        {
            if (bytes == 0)
            {
                return $"{0:n} KB";
            }
            var kb = Math.Ceiling(bytes / 1024d);
            return $"{kb:n0} KB";
        }



        /// <summary>
        /// The case-sensitive check compares the path with the casing stored on disk. With
        /// C:\Data\a.txt on disk, C:\data\a.txt fails. Because the rebuilt path has an upper-cased
        /// root, c:\Data\a.txt fails as well.
        /// </summary>
        public static bool FileExists(string path, bool caseSensitive = false)
        {
            if (!File.Exists(path))
                return false;

            if (caseSensitive)
            {
                return GetExactPathName(path) == path;
            }

            return true;
        }

        /// <summary>
        /// Computes an MD5 hash and returns it as 32 uppercase hex characters without dashes. The
        /// share flags let it read a file that other processes hold open for writing or deletion.
        /// </summary>
        public static string GetCheckSum(string file)
        {
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var bytes = MD5.Create().ComputeHash(fs);
                fs.Close();
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the stream open,
        /// positioned at the end.
        /// </summary>
        public static string GetCheckSum(Stream stream)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(stream)).Replace("-", string.Empty);
        }
        /// <summary>
        /// Returns the path exact case.
        /// </summary>
        /// <param name="pathName">Name of the path.</param>
        /// <returns></returns>
        public static string GetExactPathName(string pathName)
        {
            // Rebuilds the path one level at a time from the root. Each recursion asks the parent
            // directory for the entry by name and takes the name as stored on disk, and the root
            // itself is returned upper-cased. A path that does not exist comes back unchanged.
            if (!(File.Exists(pathName) || Directory.Exists(pathName)))
                return pathName;

            var di = new DirectoryInfo(pathName);

            if (di.Parent != null)
            {
                var parent = string.Empty;
                var fileSystemInfo = di.Parent.GetFileSystemInfos(di.Name);

                // If the lookup finds nothing, the component becomes an empty string and
                // Path.Combine leaves the parent path as it is.
                if (fileSystemInfo.Length > 0)
                {
                    parent = fileSystemInfo[0].Name;
                }
                return Path.Combine(GetExactPathName(di.Parent.FullName), parent);
            }

            return di.FullName.ToUpper();
        }

        /// <summary>
        /// Gets the size of the file - however it will not throw an exception if the file is locked
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static long GetFileSize(string fileName)
        {
            FileStream stream=null;
            try
            {
                // Opening with wide sharing lets the size be read while another process writes.
                // Any failure, such as a missing file or denied access, returns -1 instead of
                // throwing.
                stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long fileSize;
                GetFileSizeEx(stream.Handle, out fileSize);

                return fileSize;
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the later of creation and last write time, in local time. A missing file or any
        /// exception yields DateTime.Now, so a failure reads as a change made now.
        /// </summary>
        public static DateTime GetLastModyficationTime(string Path)
        {
            try
            {
                if (File.Exists(Path))
                {
                    var info = new FileInfo(Path);
                    return info.CreationTime > info.LastWriteTime ? info.CreationTime : info.LastWriteTime;
                }
            }
            catch (Exception)
            {
            }
            return DateTime.Now;
        }



        /// <summary>
        /// Tries to open the file with the given access and share mode. It reports locked only for
        /// an IOException whose Win32 error code is 32 or 33. A missing file, denied access or any
        /// other IOException returns false, and a successful open is closed at once.
        /// </summary>
        public static bool IsFileLocked(string path, FileAccess fileAccess, FileShare fileShare)
        {
            var info = new FileInfo(path);
            FileStream stream = null;

            try
            {

                if (!File.Exists(path))
                {
                    return false;
                }

                stream = info.Open(FileMode.Open, fileAccess, fileShare);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (IOException e)
            {
                // Masking with 0xFFFF keeps the low half of the HRESULT, e.g. 0x80070020 gives
                // 0x20, which is 32.
                var errorCode = Marshal.GetHRForException(e) & ((1 << 16) - 1);
                return errorCode == 32 || errorCode == 33;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// The first stage applies only when a read-write open that shares everything is not
        /// reported locked. In that case, a failing read open that denies others writing means the
        /// file is not ready.
        /// </summary>
        public static bool IsFileReadyToBackup(string path, bool isCreated)
        {
            if (!IsFileLocked(path, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
            {
                //File is localkSystem
                if (IsFileLocked(path, FileAccess.Read, FileShare.Read))
                {
                    return false;
                }
            }

            if (isCreated)
            {
                // A newly created file gets 1.2 seconds to settle, then one more read-lock test,
                // with no size comparison.
                Thread.Sleep(1200);
                if (IsFileLocked(path, FileAccess.Read, FileShare.Read))
                {
                    return false;
                }

                return true;
            }

            // Samples the size a second apart and recurses until two samples match, blocking the
            // thread at least a second per round. If both reads fail, both are -1 and the file
            // counts as ready.
            long sizeBefore = GetFileSize(path);
            Thread.Sleep(1000);
            long sizeAfter = GetFileSize(path);

            // true -> file completed;
            // false -> another change was done to the file, we have to wait for completion;
            return sizeBefore == sizeAfter || IsFileReadyToBackup(path, isCreated);
        }

        /// <summary>
        /// Encrypts a caller-owned stream through CryptographyHelper's cipher stream with 32 MiB
        /// reads. It stops at a zero-byte read or once fileSize plus 16 bytes have come out. The
        /// last callback may receive an empty array, since a zero-byte read is still passed on.
        /// </summary>
        public static void ReadAndEncryptFileFromSnapshot(Stream stream, long fileSize, Action<byte[]> callback, byte[] Key, byte[] IV)
        {
            var buffer = new byte[32 * 1024 * 1024];
            using (CipherStream cipherStream = CryptographyHelper.GetEncryptStream(stream, Key, IV))
            {
                var output = 0;
                long totalOutput = 0;
                do
                {
                    output = cipherStream.Read(buffer, 0, buffer.Length);
                    totalOutput = totalOutput + output;
                    callback(buffer.Take(output).ToArray());
                }
                while (output > 0 && totalOutput < fileSize + 16); // AES-GCM appends a 16-byte tag

                cipherStream.Close();
                cipherStream.Dispose();
            }
        }
        /// <summary>
        /// Runs the same loop over a file opened by name, with 512 KiB reads and the limit taken
        /// from the length at open time. If every read is full, a 1,000,000-byte file gives chunks
        /// of 524,288 and 475,728 bytes and stops at 1,000,016.
        /// </summary>
        public static void ReadAndEncryptSharedFile(string fileName, Action<byte[]> callback, byte[] Key, byte[] IV)
        {
            var buffer = new byte[maxReadSize];
            using (FileStream readfileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long size = readfileStream.Length;
                using (CipherStream cipherStream = CryptographyHelper.GetEncryptStream(readfileStream, Key, IV))
                {
                    var output = 0;
                    long totalOutput = 0;
                    do
                    {
                        output = cipherStream.Read(buffer, 0, buffer.Length);
                        totalOutput = totalOutput + output;
                        callback(buffer.Take(output).ToArray());
                    }
                    while (output > 0 && totalOutput < size + 16); // AES-GCM appends a 16-byte tag
                    cipherStream.Close();
                    cipherStream.Dispose();
                }
                readfileStream.Close();
                readfileStream.Dispose();
            }
        }

        /// <summary>
        /// Throttled form of the snapshot encryption. The buffer size comes from
        /// ReadSizeIncludeThrottle, and reads go through ThrottledUploadStream over a 4 MiB
        /// BufferedStream on the cipher stream, with the same fileSize plus 16 limit.
        /// </summary>
        public static void ReadAndEncryptThrottleFileFromSnapshot(Stream stream, long fileSize, Action<byte[]> callback, byte[] Key, byte[] IV)
        {
            var buffer = new byte[ReadSizeIncludeThrottle()]; // for optimization reason I check whether it is better to use 4mb, 10mb, 30mb

            using (CipherStream cipherStream = CryptographyHelper.GetEncryptStream(stream, Key, IV))
            {
                using (BufferedStream bufferedCipherStream = new BufferedStream(cipherStream, 4 * 1024 * 1024))
                {
                    using (var throttledStream = new ThrottledUploadStream(bufferedCipherStream))
                    {
                        var output = 0;
                        long totalOutput = 0;
                        do
                        {
                            output = throttledStream.Read(buffer, 0, buffer.Length); // until it returns 0 bytes

                            totalOutput = totalOutput + output;
                            callback(buffer.Take(output).ToArray());
                        }
                        while (output > 0 && totalOutput < fileSize + 16); // AES-GCM appends a 16-byte tag
                    }
                }

                cipherStream.Close();
                cipherStream.Dispose();
            }
        }

        /// <summary>
        /// Applies the same throttled chain to a file opened by name, bounded by its length at open
        /// time plus 16 bytes.
        /// </summary>
        public static void ReadAndEncryptThrottleSharedFile(string fileName, Action<byte[]> callback, byte[] Key, byte[] IV)
        {
            var buffer = new byte[ReadSizeIncludeThrottle()];
            using (FileStream readfileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long size = readfileStream.Length;
                using (CipherStream cipherStream = CryptographyHelper.GetEncryptStream(readfileStream, Key, IV))
                {
                    using (BufferedStream bufferedCipherStream = new BufferedStream(cipherStream, 4 * 1024 * 1024))
                    {
                        using (var throttledStream = new ThrottledUploadStream(bufferedCipherStream))
                        {
                            var output = 0;
                            long totalOutput = 0;
                            do
                            {
                                output = throttledStream.Read(buffer, 0, buffer.Length); // until it returns 0 bytes

                                totalOutput = totalOutput + output;
                                callback(buffer.Take(output).ToArray());
                            }
                            while (output > 0 && totalOutput < size + 16); // AES-GCM appends a 16-byte tag
                        }
                    }

                    cipherStream.Close();
                    cipherStream.Dispose();
                }
                readfileStream.Close();
                readfileStream.Dispose();
            }
        }

        /// <summary>
        /// Reads a caller-owned stream unencrypted until fileSize bytes or a zero-byte read,
        /// allocating a fresh 32 MiB buffer on each pass. Closing the BufferedStream also closes
        /// the caller's stream.
        /// </summary>
        public static void ReadFileFromSnapshot(Stream stream, long fileSize, Action<byte[]> callback)
        {
            // for optimization reason I check whether it is better to use 4mb, 10mb, 30mb
            int maxChunkSize = 32 * 1024 * 1024;

            using (BufferedStream bufferedStream = new BufferedStream(stream))
            {
                var output = 0;
                long totalOutput = 0;
                do
                {
                    var buffer = new byte[maxChunkSize];

                    output = bufferedStream.Read(buffer, 0, buffer.Length); // until it returns 0 bytes

                    totalOutput = totalOutput + output;
                    callback(buffer.Take(output).ToArray());
                }
                while (output > 0 && totalOutput < fileSize);

                bufferedStream.Close();
            }
        }

        /// <summary>
        /// FileInfo keeps the length it read first, so the loop ends there, or earlier when a read
        /// returns nothing because the file was cut short meanwhile.
        /// </summary>
        public static void ReadSharedFile(string fileName, Action<byte[]> callback)
        {
            // Uses plain reads of 512 KiB. Unlike the snapshot reader the buffer is reused, which
            // works because each callback gets a copy.
            var buffer = new byte[maxReadSize];
            using (FileStream readfileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var fileInfo = new FileInfo(fileName);
                using (BufferedStream bufferedStream = new BufferedStream(readfileStream))
                {
                    var output = 0;
                    long totalOutput = 0;
                    do
                    {
                        output = bufferedStream.Read(buffer, 0, buffer.Length); // until it returns 0 bytes

                        totalOutput = totalOutput + output;
                        callback(buffer.Take(output).ToArray());
                    }
                    while (output > 0 && totalOutput < fileInfo.Length);

                    bufferedStream.Close();
                    bufferedStream.Dispose();
                }
                readfileStream.Close();
                readfileStream.Dispose();
            }
        }

        /// <summary>
        /// Throttled form of ReadFileFromSnapshot: each pass allocates a fresh buffer of
        /// ReadSizeIncludeThrottle bytes and reads through ThrottledUploadStream, ending at
        /// fileSize or a zero-byte read. Closing the BufferedStream also closes the caller's
        /// stream.
        /// </summary>
        public static void ReadThrottleFileFromSnapshot(Stream stream, long fileSize, Action<byte[]> callback)
        {
            // for optimization reason I check whether it is better to use 4mb, 10mb, 30mb
            int maxChunkSize = ReadSizeIncludeThrottle();

            using (BufferedStream bufferedStream = new BufferedStream(stream))
            {
                using (var throttledStream = new ThrottledUploadStream(bufferedStream))
                {

                    var output = 0;
                    long totalOutput = 0;
                    do
                    {
                        var buffer = new byte[maxChunkSize];
                        output = throttledStream.Read(buffer, 0, buffer.Length); // until it returns 0 bytes

                        totalOutput = totalOutput + output;
                        callback(buffer.Take(output).ToArray());
                    }
                    while (output > 0 && totalOutput < fileSize);
                }
                bufferedStream.Close();
            }
        }

        /// <summary>
        /// The throttled counterpart of ReadSharedFile, bounded the same way by FileInfo.Length.
        /// </summary>
        public static void ReadThrottleSharedFile(string fileName, Action<byte[]> callback)
        {
            var buffer = new byte[ReadSizeIncludeThrottle()];
            using (FileStream readfileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var fileInfo = new FileInfo(fileName);
                using (BufferedStream bufferedStream = new BufferedStream(readfileStream))
                {
                    using (var throttledStream = new ThrottledUploadStream(bufferedStream))
                    {
                        var output = 0;
                        long totalOutput = 0;
                        do
                        {
                            output = throttledStream.Read(buffer, 0, buffer.Length); // until it returns 0 bytes

                            totalOutput = totalOutput + output;
                            callback(buffer.Take(output).ToArray());
                        }
                        while (output > 0 && totalOutput < fileInfo.Length);
                    }

                    bufferedStream.Close();
                    bufferedStream.Dispose();
                }
                readfileStream.Close();
                readfileStream.Dispose();
            }
        }

        /// <summary>
        /// Clears only the given bits, e.g. removing ReadOnly from ReadOnly|Hidden leaves Hidden. A
        /// missing file is skipped and every exception is swallowed, so a failure goes unreported.
        /// </summary>
        public static void RemoveAttribute(string path, FileAttributes attributesToRemove)
        {
            try
            {
                if (File.Exists(path))
                {
                    FileAttributes attributes = File.GetAttributes(path);

                    // Unset the bit.
                    attributes = attributes & ~attributesToRemove;
                    File.SetAttributes(path, attributes);
                }
            }
            catch { }
        }

        /// <summary>
        /// base limit is set to 512k
        /// but in case of low upload speeds, read data in smaller chunks should be benefical
        /// </summary>
        private static readonly int maxReadSize = 512 * 1024;
        /// <summary>
        /// Floor for throttled reads, 32 KiB; maxReadSize above is the ceiling and the unthrottled
        /// default.
        /// </summary>
        private static readonly int minReadSize = 32 * 1024;
        /// <summary>
        /// Takes the upload limit divided by 8 as the read size, used only when it is positive and
        /// the limit is below 524,288. A limit of 400,000 gives 50,000, and 100,000 gives 12,500,
        /// which is raised to the 32,768 floor. Limits of 1,000,000, 0 or 7 (whose eighth rounds to
        /// 0) all keep 524,288.
        /// </summary>
        private static int ReadSizeIncludeThrottle()
        {
            long maximumUploadBytesPerSecond = Tallatix.Kodo.Core.Services.GlobalService.GetMaximumUploadBytesPerSecond();
            int maxSize = maxReadSize;

            int readSizeWithBandwidthPersecond = (int)(maximumUploadBytesPerSecond / 8);//it should be good to read data as many bytes as we can send in a second
    
            if (readSizeWithBandwidthPersecond > 0 && maximumUploadBytesPerSecond < maxReadSize)
            {
                if (readSizeWithBandwidthPersecond < minReadSize)
                {
                    maxSize = minReadSize;
                }else
                {
                    maxSize = readSizeWithBandwidthPersecond;
                }

            }


            return maxSize;
        }



    }
}
