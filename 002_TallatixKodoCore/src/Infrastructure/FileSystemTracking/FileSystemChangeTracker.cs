/*
 * Gathers the folders to watch from the included rules in Settings and from the given network
 * shares. It normalises them, drops missing or nested ones, and then brings the watcher list in
 * line with them under a lock. Watchers that are still wanted keep running. Every created,
 * changed, deleted or renamed entry under a root goes through OnChanged to the FileSystemChanged
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Services;

namespace Tallatix.Kodo.Core.Infrastructure.FileSystemTracking
{
    /// <summary>
    /// File system watchers on the roots of the included folders and on the included network
    /// shares; every change under them is raised as FileSystemChanged. Dispose stops the watchers
    /// and UpdateFileWatchers starts them again.
    /// </summary>
    public class FileSystemChangeTracker : GlobalService, IDisposable
    {
        /// <summary>
        /// Guards _watchers so that UpdateFileWatchers and Dispose, called from different threads,
        /// do not change the list at the same time.
        /// </summary>
        private readonly object _locker = new object();

        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        /// <summary>
        /// One shared tracker for the process.
        /// </summary>
        public static FileSystemChangeTracker Instance { get; } = new FileSystemChangeTracker();

        /// <summary>
        /// FileSystemWatcher raises its events on thread-pool threads, so handlers run off the UI
        /// thread.
        /// </summary>
        public event FileSystemEventHandler FileSystemChanged;

        public void UpdateFileWatchers(IList<string> includedNetworkShares)
        {
            // Paths are normalised before Distinct, so "C:\data\" and "c:\data" collapse into one
            // root. Directory.Exists drops missing folders and unreachable shares.
            var roots = GetIncludedRoots().Concat(includedNetworkShares ?? new List<string>())
                .Select(ToLocalPath)
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A root inside another watched root is already covered by it.
            roots = roots.Where(r => !roots.Any(o => o != r && IsUnder(r, o))).ToList();

            lock (_locker)
            {
                // The list is copied with ToList so that watchers can be removed while it is
                // looped over. A watcher whose path is no longer a root is disposed.
                foreach (var watcher in _watchers.Where(w => !roots.Contains(w.Path, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    watcher.Dispose();
                    _watchers.Remove(watcher);
                }

                // Only roots that have no watcher yet get one, so watchers that stay wanted are
                // not recreated.
                foreach (var root in roots.Where(r => _watchers.All(w => !w.Path.Equals(r, StringComparison.OrdinalIgnoreCase))))
                {
                    try
                    {
                        _watchers.Add(CreateWatcher(root));
                    }
                    catch (Exception ex)
                    {
                        // A failing root is logged and skipped; since no watcher was added for it,
                        // the next update tries it again.
                        Log.Error(ex, "Cannot watch {path}", root);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                foreach (var watcher in _watchers)
                {
                    // Events are switched off before disposal. The cleared list lets a later
                    // UpdateFileWatchers start over.
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }

                _watchers.Clear();
            }
        }

        private FileSystemWatcher CreateWatcher(string root)
        {
            // 64 KB is the largest buffer FileSystemWatcher accepts, and it lowers the chance of
            // an overflow on bulk changes. Attribute, security and access-time changes are not
            // reported.
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Deleted += OnChanged;
            // Renamed uses a different delegate type; RenamedEventArgs derives from
            // FileSystemEventArgs, so handlers can cast to it to read the old name.
            watcher.Renamed += (sender, e) => OnChanged(sender, e);
            // Errors, buffer overflows among them, are only logged, and the watcher is not
            // restarted here.
            watcher.Error += (sender, e) => Log.Error(e.GetException(), "File watcher error on {path}", root);
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            FileSystemChanged?.Invoke(sender, e);
        }

        private static IEnumerable<string> GetIncludedRoots()
        {
            var settings = Settings;
            if (settings?.IncludesExcludes == null)
            {
                return Enumerable.Empty<string>();
            }

            // Special-directory patterns and share-path patterns are skipped; shares come in
            // through the method's parameter instead.
            return settings.Included
                .Where(i => !i.IsSpecialDirectoryPattern && !DirectoryHelper.IsValidSharePathPattern(i.Path))
                .Select(i => i.RootDirectorySearchPath)
                .ToList();
        }

        private static bool IsUnder(string path, string root)
        {
            // A separator is appended so that "C:\data2" does not count as being under "C:\data".
            var prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rules are written with backslashes; where the separator is '/' they are turned round.
        /// </summary>
        private static string ToLocalPath(string path)
        {
            if (Path.DirectorySeparatorChar != '\\')
            {
                // For example, "\home\a" becomes "/home/a".
                path = path.Replace('\\', Path.DirectorySeparatorChar);
            }

            // A drive root such as "C:\" keeps its separator, since "C:" alone means the drive's
            // current directory; "C:\data\" becomes "C:\data".
            return Path.GetPathRoot(path) == path ? path : path.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
