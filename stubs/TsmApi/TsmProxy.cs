// Stand-in for the storage manager's client API session (the type behind TsmSession.Proxy): signs a node on to a
// server and sends, lists, deletes and reads back backup objects, kept by TsmStore in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tallatix.TsmApi.Net
{
    public class TsmProxy : IDisposable
    {
        private TsmStore _store;

        private string _fileSpace;

        private string _backupFolder;

        private TsmVersion _backupVersion;

        private FileStream _backupStream;

        private FileStream _restoreStream;

        public TsmProxy(string server, int port, string node, string password)
        {
            _store = TsmStore.SignOn(server, port, node, password);
        }

        public IEnumerable<string> GetFileSpaces()
        {
            CheckSession();
            return _store.FileSpaces();
        }

        /// <summary>
        /// Later calls work on this filespace; it is registered with its first backup.
        /// </summary>
        public void ConnectToFileSpace(string fileSpace)
        {
            CheckSession();
            if (string.IsNullOrEmpty(fileSpace))
                throw new TsmException("No filespace name given");
            _fileSpace = fileSpace;
        }

        /// <summary>
        /// Versions in the connected filespace whose Hl and Ll match the patterns (* and ?; a null Ll takes any
        /// name): the active ones only, or the inactive ones too.
        /// </summary>
        public IEnumerable<TsmObject> GetBackupInfo(string hl, string ll, bool onlyActive, TsmObjectType type)
        {
            var versions = Versions().Where(v => !onlyActive || v.IsActive).ToList();
            return Query(versions, hl, ll, type);
        }

        /// <summary>
        /// Files and directories alike.
        /// </summary>
        public IEnumerable<TsmObject> GetBackupInfo(string hl, string ll, bool onlyActive)
        {
            return GetBackupInfo(hl, ll, onlyActive, TsmObjectType.DIRECTORY)
                .Concat(GetBackupInfo(hl, ll, onlyActive, TsmObjectType.FILE)).ToList();
        }

        public IEnumerable<TsmObject> GetBackupInfo(string hl, bool onlyActive, TsmObjectType type)
        {
            return GetBackupInfo(hl, null, onlyActive, type);
        }

        /// <summary>
        /// The versions that were active at the point in time.
        /// </summary>
        public IEnumerable<TsmObject> GetBackupInfoByPointInTime(string hl, string ll, DateTime pointInTime, TsmObjectType type)
        {
            var versions = Versions().Where(v => v.IsAliveAt(pointInTime)).ToList();
            return Query(versions, hl, ll, type);
        }

        public IEnumerable<string> GetMgmtClasses()
        {
            CheckSession();
            return _store.MgmtClasses();
        }

        /// <summary>
        /// Starts a new version of the object in the connected filespace; its data follows through SendData.
        /// </summary>
        public void BeginBackup(TsmObject obj)
        {
            CheckFileSpace();
            if (_backupVersion != null)
                throw new TsmException("A backup is already in progress");
            var classes = _store.MgmtClasses();
            _backupFolder = _store.ObjectFolder(_fileSpace, obj.Hl, obj.Ll);
            _backupVersion = new TsmVersion
            {
                FileSpace = _fileSpace,
                Hl = obj.Hl,
                Ll = obj.Ll,
                IsFile = obj.IsFile,
                ObjInfo = obj.ObjInfo,
                MgmtClass = classes.Contains(obj.MgmtClass) ? obj.MgmtClass : classes[0],
                BackupDate = _store.NewBackupDate(_backupFolder)
            };
            _backupStream = File.OpenWrite(Path.Combine(_backupFolder, TsmPath.Stamp(_backupVersion.BackupDate) + ".part"));
        }

        public void SendData(byte[] chunk)
        {
            if (_backupStream == null)
                throw new TsmException("No backup in progress");
            _backupStream.Write(chunk, 0, chunk.Length);
        }

        /// <summary>
        /// Commits the version sent: it becomes the active one, and the one active before stays as an inactive
        /// version.
        /// </summary>
        public void EndBackup()
        {
            if (_backupStream == null)
                throw new TsmException("No backup in progress");
            _backupVersion.Size = _backupStream.Length;
            _backupStream.Dispose();
            _backupStream = null;
            var version = _backupVersion;
            _backupVersion = null;
            _store.Commit(_backupFolder, version);
        }

        /// <summary>
        /// Makes the object's active version inactive; its versions are kept.
        /// </summary>
        public void Delete(TsmObject obj)
        {
            CheckFileSpace();
            _store.Deactivate(_store.ObjectFolder(_fileSpace, obj.Hl, obj.Ll), DateTime.Now);
        }

        /// <summary>
        /// Opens the object's version with the given backup date (as listed) in the connected filespace for GetData.
        /// </summary>
        public void BeginRestore(TsmObject obj)
        {
            CheckFileSpace();
            if (_restoreStream != null)
                throw new TsmException("A restore is already in progress");
            var path = _store.DataPath(_store.ObjectFolder(_fileSpace, obj.Hl, obj.Ll), obj.BackupDate);
            if (!File.Exists(path))
                throw new TsmException("No version of " + obj.Hl + obj.Ll + " backed up at " + obj.BackupDate);
            _restoreStream = File.OpenRead(path);
        }

        /// <summary>
        /// Fills the buffer with the next part of the data; 0 at its end.
        /// </summary>
        public int GetData(byte[] buffer)
        {
            if (_restoreStream == null)
                throw new TsmException("No restore in progress");
            return _restoreStream.Read(buffer, 0, buffer.Length);
        }

        public void EndRestore()
        {
            _restoreStream?.Dispose();
            _restoreStream = null;
        }

        /// <summary>
        /// Signs off; a backup not ended is dropped.
        /// </summary>
        public void Dispose()
        {
            EndRestore();
            if (_backupStream != null)
            {
                var part = _backupStream.Name;
                _backupStream.Dispose();
                File.Delete(part);
                _backupStream = null;
            }
            _backupVersion = null;
            _store = null;
        }

        private void CheckSession()
        {
            if (_store == null)
                throw new TsmException("The session is closed");
        }

        private void CheckFileSpace()
        {
            CheckSession();
            if (_fileSpace == null)
                throw new TsmException("No filespace connected");
        }

        private List<TsmVersion> Versions()
        {
            CheckFileSpace();
            return _store.Versions(_fileSpace);
        }

        /// <summary>
        /// Files: the matching versions. Directories: those named in the Hl of the versions (and directory objects
        /// sent as such), each once, dated by the earliest of those versions below it.
        /// </summary>
        private static List<TsmObject> Query(List<TsmVersion> versions, string hl, string ll, TsmObjectType type)
        {
            var hlPattern = TsmPath.CanonicalPattern(hl);
            var llPattern = ll ?? "*";
            if (type == TsmObjectType.FILE)
            {
                return versions
                    .Where(v => v.IsFile && TsmPath.Matches(hlPattern, TsmPath.Canonical(TsmPath.Segments(v.Hl))) && TsmPath.Matches(llPattern, v.Ll))
                    .OrderBy(v => TsmPath.Canonical(TsmPath.Segments(v.Hl)), StringComparer.Ordinal)
                    .ThenBy(v => v.Ll, StringComparer.Ordinal)
                    .ThenByDescending(v => v.BackupDate)
                    .Select(v => v.ToTsmObject())
                    .ToList();
            }

            var directories = new Dictionary<string, TsmObject>();
            foreach (var version in versions)
            {
                var segments = version.DirectorySegments();
                for (var i = 0; i < segments.Count; i++)
                {
                    var parent = TsmPath.Canonical(segments.Take(i));
                    var key = parent + segments[i];
                    TsmObject directory;
                    if (!directories.TryGetValue(key, out directory))
                    {
                        directory = new TsmObject { FileSpace = version.FileSpace, Hl = parent, Ll = segments[i], ObjInfo = string.Empty, BackupDate = version.BackupDate };
                        directories.Add(key, directory);
                    }
                    else if (version.BackupDate < directory.BackupDate)
                    {
                        directory.BackupDate = version.BackupDate;
                    }
                }
            }
            return directories
                .OrderBy(d => d.Key, StringComparer.Ordinal)
                .Select(d => d.Value)
                .Where(d => TsmPath.Matches(hlPattern, d.Hl) && TsmPath.Matches(llPattern, d.Ll))
                .ToList();
        }
    }
}
