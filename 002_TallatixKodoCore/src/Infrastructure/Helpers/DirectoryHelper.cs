/*
 * Windows path utilities built around NormalizePath, which comparing, existence checks and the
 * subdirectory test all go through. It leaves wildcard patterns such as "*:\" and "\...\" alone
 * and otherwise turns a path into a full path without trailing separators. The GetDirectories
 * overloads feed a one-level folder listing into the lazy, stack-based Traverse to walk a tree.
 * Other methods map drive letters to UNC shares, split UNC paths into host and folder, recover the
 * casing stored on disk, and check paths or path patterns with regular expressions.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class DirectoryHelper
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetGetConnection(
        [MarshalAs(UnmanagedType.LPTStr)] string localName,
        [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);

        /// <summary>
        /// After normalizing, the comparison is ordinal and case-sensitive, so "C:\Data\" equals
        /// "C:\Data" but not "C:\data".
        /// </summary>
        public static bool CompareDirectories(string directoryName1, string directoryName2)
        {
            directoryName2 = DirectoryHelper.NormalizePath(directoryName2);
            directoryName1 = DirectoryHelper.NormalizePath(directoryName1);

            return directoryName1 == directoryName2;
        }

        /// <summary>
        /// When caseSensitive is set, the path must also match the casing stored on disk, which is
        /// checked by rebuilding it through GetExactPathName. Otherwise Directory.Exists alone
        /// decides, and on Windows that ignores case.
        /// </summary>
        public static bool DirectoryExists(string path, bool caseSensitive = false)
        {

            if (!Directory.Exists(path))
                return false;

            if (!caseSensitive)
                return true;

            return DirectoryHelper.NormalizePath(DirectoryHelper.GetExactPathName(path)) == DirectoryHelper.NormalizePath(path);
        }

        public static void DeleteDirectory(string path)
        {

            // Every failure, including a missing path, is logged and swallowed, so callers get no
            // signal that anything remains.
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                // Clears the folder's read-only flag before the delete.
                dir.Attributes &= ~FileAttributes.ReadOnly | FileAttributes.System;

                foreach (FileInfo fi in dir.GetFiles())
                {
                    // Each file has its own try, so one locked file is logged and the remaining
                    // files are still attempted.
                    try
                    {
                        if (File.Exists(fi.FullName))
                        {
                            fi.Attributes &= ~FileAttributes.ReadOnly | FileAttributes.System;
                            fi.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Can't delete file: {path}", fi.FullName);
                    }
                }

                // Subfolders are emptied recursively first. A failure inside one is logged there
                // and does not stop its siblings.
                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    DeleteDirectory(di.FullName);
                }

                // Delete(true) removes anything still left, including files the per-file pass
                // could not delete; if it throws, the outer catch logs it.
                if (Directory.Exists(path))
                    dir.Delete(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Can't delete directory: {path}", path);
            }
        }

        public static string GetCheckSum()
        {
            MD5 hashObject = MD5.Create();

            byte[] emptyBytes = new byte[0];
            return BitConverter.ToString(hashObject.ComputeHash(emptyBytes)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Passing null for both the pattern and the filter selects the three-argument listing
        /// overload for each node. With includeSubdirectories false, Traverse yields only path
        /// itself and none of its children. With true it yields path first, then every reachable
        /// subfolder.
        /// </summary>
        public static IEnumerable<string> GetDirectories(string path, bool includeSubdirectories)
        {
            return DirectoryHelper.Traverse(path, (node) => DirectoryHelper.GetDirectories(node, null, null), includeSubdirectories);
        }

        public static IEnumerable<string> GetDirectories(string path, bool includeSubdirectories, Func<string, bool> isDirectoryExcluded)
        {
            return DirectoryHelper.Traverse(path, (node) => DirectoryHelper.GetDirectories(node, null, isDirectoryExcluded), includeSubdirectories);
        }

        public static IEnumerable<string> GetDirectories(string path, Regex directorySearchPattern, bool includeSubdirectories, Func<string, bool> isDirectoryExcluded)
        {
            return DirectoryHelper.Traverse(path, (node) => DirectoryHelper.GetDirectories(node, directorySearchPattern, isDirectoryExcluded), includeSubdirectories);
        }

        /// <summary>
        /// Lists only the immediate subfolders of path. The exclusion test is applied to path
        /// itself, so an excluded folder yields no children, yet Traverse still returns it, because
        /// Traverse yields a node before asking for its children. A missing path or any exception,
        /// such as access denied, gives an empty result.
        /// </summary>
        public static IEnumerable<string> GetDirectories(string path, Regex directorySearchPattern, Func<string, bool> isDirectoryExcluded)
        {
            try
            {
                var directories = new List<string>();
                if (Directory.Exists(path))
                {
                    if (isDirectoryExcluded == null || !isDirectoryExcluded(path))
                    {
                        var items = Directory.EnumerateDirectories(path);
                        if (directorySearchPattern != null)
                            items = items.Where(d => directorySearchPattern.IsMatch(d + @"\"));

                        // AddRange enumerates here, inside the try, so errors raised during the
                        // lazy enumeration are caught as well.
                        directories.AddRange(items);
                    }
                    Thread.Sleep(5);
                }
                return directories;
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Drops the host and returns the share and folders with backslashes. For \\srv\share\a\b,
        /// Uri.Segments is "/", "share/", "a/", "b". Joining from index 1 with "/" gives
        /// "share//a//b", and each doubled slash becomes one backslash, giving share\a\b.
        /// Unescaping then restores any percent escapes, and input that Uri cannot parse gives an
        /// empty string.
        /// </summary>
        public static string GetDirectoryFromUncPath(string path)
        {
            try
            {
                var uri = new Uri(path);
                return Uri.UnescapeDataString(string.Join("/", uri.Segments, 1, uri.Segments.Length - 1).Replace("//", "\\").Replace("/", "\\"));
            }
            catch
            {
                return string.Empty;
            }
        }

        // This is an old trick to get the correct case of a path in Windows, 
        // where path and filenames are case insensitive but case preserving.
        public static string GetExactPathName(string pathName)
        {
            if (!(File.Exists(pathName) || Directory.Exists(pathName)))
            {
                return pathName;
            }

            var di = new DirectoryInfo(pathName);

            if (di.Parent == null)
            {
                return di.FullName.ToUpper();
            }

            return Path.Combine(
                DirectoryHelper.GetExactPathName(di.Parent.FullName),
                di.Parent.GetFileSystemInfos(di.Name)[0].Name);
        }

        /// <summary>
        /// Returns the top-level files of path whose extension, including its leading dot as in
        /// ".txt", matches fileSearchPattern; subfolders are not searched. A missing folder, an
        /// access error or a null pattern all give an empty result, because the filtering runs
        /// inside the try.
        /// </summary>
        public static IEnumerable<string> GetFiles(string path, Regex fileSearchPattern)
        {
            try
            {
                var files = new List<string>();
                if (Directory.Exists(path))
                {
                    files.AddRange(Directory.GetFiles(path).Where(file => fileSearchPattern.IsMatch(Alphaleonis.Win32.Filesystem.Path.GetExtension(file))));
                }
                return files;
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Returns the host part, for example srv for \\srv\share\a; input that Uri cannot parse
        /// gives an empty string.
        /// </summary>
        public static string GetHostFromUncPath(string path)
        {
            try
            {
                var uri = new Uri(path);
                return uri.Host;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps a path on a mapped drive to its UNC form. For Z:\docs\a with Z: connected to
        /// \\srv\share, WNetGetConnection writes \\srv\share into the 512-character buffer and
        /// docs\a is appended. A bare "Z:" is not longer than two characters, so it comes back
        /// unchanged. So does any path whose call returns nonzero, such as one on a local drive.
        /// </summary>
        public static string GetUNCPath(string originalPath)
        {
            var sb = new StringBuilder(512);

            var size = sb.Capacity;

            
            // look for the {LETTER}: combination ...
            if (originalPath.Length > 2 && originalPath[1] == ':')
            {
                // don't use char.IsLetter here - as that can be misleading
                // the only valid drive letters are a-z && A-Z.
                var c = originalPath[0];
                
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z')
                {
                    
                    if (WNetGetConnection(originalPath.Substring(0, 2), sb, ref size) == 0)
                    {
                        var reversePath = new DirectoryInfo(originalPath);
                        // The folder part is cut from the full path after its root, so pieces such
                        // as ".." are resolved before it is appended.
                        var dirName = Path.GetFullPath(originalPath).Substring(Path.GetPathRoot(originalPath).Length);
                        return Path.Combine(sb.ToString().TrimEnd(), dirName);
                    }
                }
            }

            return originalPath;

        }

        /// <summary>
        /// Decides from the drive type only. A fixed drive gives true; any other type, or a name
        /// DriveInfo rejects, gives false.
        /// </summary>
        public static bool IsDiskIsWritable(string disk)
        {
            try
            {
                var info = new DriveInfo(disk);
                if (info.DriveType == DriveType.Fixed)
                    return true;
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specified directoryPath is a subdirectory of given parentDirectory.
        /// </summary>
        /// <param name="directoryPath">The directory path to check if is a directory of parent directory</param>
        /// <param name="parentdirectory">The parent directory</param>
        public static bool IsSubdirectory(string directoryPath, string parentdirectory)
        {
            // Both sides are normalized first, so a relative path makes new Uri throw here, and
            // that exception is not caught.
            directoryPath = DirectoryHelper.NormalizePath(directoryPath);
            parentdirectory = DirectoryHelper.NormalizePath(parentdirectory);

            // Turns the parent into a regex. "\...\" means any depth of subfolders (below either
            // separator) and "*:\" means any drive letter.
            var pattern = Regex.Escape(parentdirectory);

            // If the parent has neither "\...\" nor "*:\", the pattern is an exact
            // case-insensitive match, so only the parent itself passes. Example: *:\Data\...\
            // becomes a regex for any drive letter, then :\Data, then any number of
            // separator-plus-name steps and an optional trailing separator. It matches D:\Data and
            // d:\data\x\y but not D:\Database.
            pattern = pattern.Replace(@"\\\.\.\.\\", @"([\\/][^\*\\\/:\?<>]+)*([\\/])?");
            pattern = pattern.Replace(@"\*:\\", @"[a-zA-Z]:\\");
            pattern = string.Format(@"^{0}$", pattern);

            return Regex.IsMatch(directoryPath, pattern,
                                                         RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Requires a non-empty path that GetFullPath accepts, a root on a fixed drive, and no
        /// invalid file name characters in any segment after the root; any exception counts as
        /// invalid. A relative path has an empty root, which DriveInfo rejects, so it fails the
        /// drive check.
        /// </summary>
        public static bool IsValidDirectory(string path)
        {
            if (String.IsNullOrEmpty(path))
                return false;

            try
            {
                Path.GetFullPath(path);

                string root = Path.GetPathRoot(path);

                if (!IsDiskIsWritable(root))
                {
                    return false;
                }

                if (!Path.IsPathRooted(root))
                {
                    return false;
                }

                // Empty entries are dropped, so doubled or trailing separators do not produce an
                // empty segment.
                string[] tails = path.Substring(root.Length).Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string tail in tails)
                {
                    if (tail.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects the pattern tokens "*" and "..." before asking GetFullPath. A null path throws
        /// inside the try and so also returns false.
        /// </summary>
        public static bool IsValidPath(string path)
        {
            try
            {
                if (path.Contains("*") || path.Contains("..."))
                {
                    return false;
                }
                Path.GetFullPath(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a volume, then "\" or "\...\", then folder names separated by "\" or "\...\".
        /// The volume is a drive letter or "*" followed by ":", or a %NAME%-style token. For
        /// example *:\Data\...\ and %APPDATA%\App pass, while C: with no separator fails.
        /// </summary>
        public static bool IsValidPathPattern(string path)
        {
            Regex pathWithVolume = new Regex(@"^(([a-zA-Z\*]{1}:)|(%.*%))((\\\.\.\.\\)|(\\))([^\*\\\/:\?'<>]+(\.*[^\*\\\/:\?'<>|\.])*((\\\.\.\.\\)|(\\))?)*$", RegexOptions.IgnoreCase);

            if (!pathWithVolume.IsMatch(path))
                return false;

            return true;
        }

        /// <summary>
        /// Requires \\, a host name and at least one folder: \\srv\share and \\srv.corp\share\...\
        /// pass, while \\srv alone fails. Names may contain inner dots but may not end with one.
        /// </summary>
        public static bool IsValidSharePathPattern(string path)
        {
            if (String.IsNullOrEmpty(path))
                return false;

            string patternShare = @"^\\{2}([^\*\\\/:\?'<>|\.]+(\.*[^\*\\\/:\?'<>|\.])*)";
            string patternShareFolder = @"(\\)([^\*\\\/:\?'<>|\.]+(\.*[^\*\\\/:\?'<>|\.])*((\\\.\.\.\\)|(\\))?)+$";

            Regex pathShare = new Regex(patternShare + patternShareFolder, RegexOptions.IgnoreCase);

            if (!pathShare.IsMatch(path))
                return false;

            return true;
        }

        /// <summary>
        /// Drive roots such as C:\ or *:\, and paths ending in \...\, are returned as is; trimming
        /// would turn C:\ into C:, which means the current folder on that drive. Other patterns
        /// containing \...\ or starting with *:\ only lose trailing separators. Everything else
        /// goes through Uri and GetFullPath, so C:\Data\sub\..\ becomes C:\Data, and a relative
        /// path makes new Uri throw.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (Regex.IsMatch(path, @"(^[\*a-zA-Z]:\\$)|(\\\.\.\.\\$)", RegexOptions.IgnoreCase))
            {
                return path;
            }

            if (Regex.IsMatch(path, @"(\\\.\.\.\\)|(^\*:\\)", RegexOptions.IgnoreCase))
            {
                return path.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            }

            var uri = new Uri(path);
            return Path.GetFullPath(uri.LocalPath).TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        }

        /// <summary>
        /// Lazy depth-first walk. The start item is yielded first, and childSelector runs for a
        /// node only when enumeration resumes after it. Children are pushed in listing order and
        /// popped in reverse, so with children A and B, B's subtree comes out before A's. With
        /// includeChildren false, only the start item is returned.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(T item, Func<T, IEnumerable<T>> childSelector, bool includeChildren)
        {
            var stack = new Stack<T>();
            stack.Push(item);
            while (stack.Any())
            {
                var next = stack.Pop();
                yield return next;
                if (includeChildren)
                    foreach (var child in childSelector(next))
                        stack.Push(child);
            }
        }

    }
}
