/*
 * Lists backup objects, file spaces and management classes held on a TSM server, turning each
 * returned TsmObject into a TsmObjectDto. Methods reach the server in one of two ways. Those
 * without connection arguments borrow a pooled session through AcquireSession and hand it back
 * with FreeSession, or call CloseSession after a failure. Those taking server, node and password
 * build their own TsmSession and dispose it in finally. Multi-file-space queries connect to each
 * file space in turn before querying it, and the point-in-time workstation queries can merge in
 * entries flagged as deleted, keeping the newest per full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Infrastructure.Tsm;
using Tallatix.TsmApi.Net;

namespace Tallatix.Kodo.Core.Services.Tsm
{
    public class TsmListService : IDisposable
    {
        /// <summary>
        /// Host and credentials passed to the provider's GetSession when the instance was built
        /// with the three-argument constructor; the parameterless constructor leaves them null.
        /// </summary>
        private string _host;

        private string _password;

        private string _username;

        /// <summary>
        /// True for the parameterless constructor, false when host and credentials are supplied;
        /// decides which pool AcquireSession uses.
        /// </summary>
        private bool _isLocal = true;

        /// <summary>
        /// Makes every pooled call use the provider's GetSession(true) session; the host and
        /// credential fields stay null.
        /// </summary>
        public TsmListService()
        {
            _isLocal = true;
        }

        /// <summary>
        /// Stores the values as given, without checks; AcquireSession later asks the provider for a
        /// session keyed by them.
        /// </summary>
        public TsmListService(string host, string username, string password)
        {
            _password = password;

            _username = username;

            _host = host;

            _isLocal = false;
        }

        /// <summary>
        /// Holds nothing to release: pooled sessions are freed or closed within each call, and
        /// per-call sessions are disposed there too.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Walks every file space of the pooled session, querying all high-level names ("*") of
        /// type FILE, with onlyActive forwarded as the query flag. Results from all file spaces are
        /// joined in the order the file spaces are returned.
        /// </summary>
        public List<TsmObjectDto> GetAllFilesFromRemoteStorage(bool onlyActive)
        {
            var result = new List<TsmObjectDto>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                foreach (string fileSpace in tsmSession.Proxy.GetFileSpaces())
                {
                    tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                    result.AddRange(tsmSession.Proxy.GetBackupInfo("*", null, onlyActive,
                        TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList());
                }
            }
            catch
            {
                // Any failure, even partway through the loop, closes the session instead of
                // returning it to the pool. Items gathered from file spaces already read are still
                // returned. Nulling the variable stops finally from also freeing it.
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                {
                    // Reached only when no exception occurred, so only a working session goes back
                    // to the pool.
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
                }
            }
            return result;
        }

        /// <summary>
        /// Same walk as GetAllFilesFromRemoteStorage, with the query flag fixed to false.
        /// </summary>
        public List<TsmObjectDto> GetAllObjectsFromRemoteStorage()
        {
            var result = new List<TsmObjectDto>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                foreach (string fileSpace in tsmSession.Proxy.GetFileSpaces())
                {
                    tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                    result.AddRange(tsmSession.Proxy.GetBackupInfo("*", null, false, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList());
                }
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
            return result;
        }

        /// <summary>
        /// Uses its own session for the given server, node and password instead of the pool. Every
        /// exception is swallowed, so the caller gets whatever was gathered before the failure. An
        /// empty list comes back both when nothing is stored and when the first call fails.
        /// </summary>
        public List<TsmObjectDto> GetAllObjectsFromRemoteStorage(
            string server,
            string node,
            string password)
        {
            TsmSession tsmSession = null;
            List<TsmObjectDto> result = new List<TsmObjectDto>();
            try
            {
                tsmSession = new TsmSession(server, node, password);
                foreach (string fileSpace in tsmSession.Proxy.GetFileSpaces())
                {
                    tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                    result.AddRange(tsmSession.Proxy.GetBackupInfo("*", null, false, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList());
                }
            }
            catch
            {
            }
            finally
            {
                // Disposed on both paths, because this session never came from the pool.
                tsmSession?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Lists the backup versions of one object. It connects to the DTO's FileSpace, maps the
        /// DTO to a TsmObject through Mapper, and queries by the mapped Hl and Ll with type FILE.
        /// The result replaces the empty list, so a failure returns that empty list.
        /// </summary>
        public List<TsmObjectDto> GetAvailableBackupVersions(TsmObjectDto tsmObjectDto)
        {
            List<TsmObjectDto> result = new List<TsmObjectDto>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                tsmSession.Proxy.ConnectToFileSpace(tsmObjectDto.FileSpace);
                TsmObject map = Mapper.Map<TsmObjectDto, TsmObject>(tsmObjectDto, true);
                result = tsmSession.Proxy.GetBackupInfo(map.Hl, map.Ll, false, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList();
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
            return result;
        }

        /// <summary>
        /// Per-call variant of the version lookup; showDeletedFile is forwarded as the query flag
        /// instead of the fixed false.
        /// </summary>
        public List<TsmObjectDto> GetAvailableBackupVersions(
            TsmObjectDto tsmObjectDto,
            string server,
            string node,
            string password,
            bool showDeletedFile)
        {
            TsmSession tsmSession = null;
            List<TsmObjectDto> result = new List<TsmObjectDto>();
            try
            {
                tsmSession = new TsmSession(server, node, password);
                tsmSession.Proxy.ConnectToFileSpace(tsmObjectDto.FileSpace);
                TsmObject map = Mapper.Map<TsmObjectDto, TsmObject>(tsmObjectDto, true);
                result = tsmSession.Proxy.GetBackupInfo(map.Hl, map.Ll, showDeletedFile, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList();
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                tsmSession?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Lists the directory entries under hl as they stood at pointInTime, on a per-call
        /// session. When showDeletedFile is set, the entries go through AddDeletedDirectory before
        /// being returned.
        /// </summary>
        public List<TsmObjectDto> GetDirectoryFromWorkstation(
            string fileSpace,
            string hl,
            DateTime pointInTime,
            string server,
            string node,
            string password,
            bool showDeletedFile)
        {
            TsmSession tsmSession = null;
            List<TsmObjectDto> source = new List<TsmObjectDto>();
            try
            {
                tsmSession = new TsmSession(server, node, password);
                tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                List<TsmObjectDto> list = tsmSession.Proxy.GetBackupInfoByPointInTime(hl, null, pointInTime, TsmObjectType.DIRECTORY).Select(p => new TsmObjectDto(p)).ToList();
                if (list != null)
                {
                    if (showDeletedFile)
                        list = AddDeletedDirectory(hl, list, pointInTime, tsmSession);
                    // The source list is assigned only after the merge. A failure anywhere, such
                    // as a duplicate FullName during the merge, therefore returns an empty list
                    // rather than a partial one.
                    source = list;
                }
            }
            catch
            {
            }
            finally
            {
                tsmSession?.Dispose();
            }
            return source;
        }
        /// <summary>
        /// File counterpart of GetDirectoryFromWorkstation with paging. Unlike the directory
        /// method, it rethrows exceptions to the caller after finally disposes the session.
        /// </summary>
        public List<TsmObjectDto> GetFileFromWorkstation(
            string fileSpace,
            string hl,
            DateTime pointInTime,
            string server,
            string node,
            string password,
            bool showDeletedFile,
            int pageSize,
            int pageNumber)
        {
            TsmSession tsmSession = null;
            try
            {
                List<TsmObjectDto> result = new List<TsmObjectDto>();
                tsmSession = new TsmSession(server, node, password);
                tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                // Paging is applied after deleted files are merged, so a page holds at most
                // pageSize items; pageNumber is 1-based, e.g. pageSize 50, pageNumber 3 skips
                // 100 and takes 50. A pageNumber of 0 gives a negative skip, which Skip treats as
                // 0.
                List<TsmObjectDto> list = tsmSession.Proxy.GetBackupInfoByPointInTime(hl, null, pointInTime, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList();
                if (list != null)
                {
                    if (showDeletedFile)
                        list = AddDeletedFiles(hl, list, pointInTime, tsmSession);
                    result = list.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
                }

                return result;
            }
            catch
            {
                throw;
            }
            finally
            {
                tsmSession?.Dispose();
            }
        }

        /// <summary>
        /// Names of all file spaces seen by the pooled session, in the order returned; the result
        /// is an empty list on failure.
        /// </summary>
        public List<string> GetFileSpaces()
        {
            List<string> result = new List<string>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                result = tsmSession.Proxy.GetFileSpaces().ToList();
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
            return result;
        }

        /// <summary>
        /// Per-call variant that sorts the names with the default string comparer. It has no catch,
        /// so connection or query errors reach the caller after finally disposes the session.
        /// </summary>
        public List<string> GetFileSpaces(string server, string node, string password)
        {
            TsmSession tsmSession = null;
            List<string> list = new List<string>();
            try
            {
                tsmSession = new TsmSession(server, node, password);
                list = tsmSession.Proxy.GetFileSpaces().ToList();
                if (list != null)
                    list.Sort();
            }
            finally
            {
                tsmSession?.Dispose();
            }
            return list;
        }

        /// <summary>
        /// Management class names from the pooled session; on failure the session is closed and an
        /// empty list is returned.
        /// </summary>
        public List<string> GetMgmtClasses()
        {
            List<string> result = new List<string>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                result = tsmSession.Proxy.GetMgmtClasses().ToList();
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
            return result;
        }

        /// <summary>
        /// Queries the pattern hl in each file space of a per-call session and joins the results.
        /// Errors propagate to the caller after the session is disposed.
        /// </summary>
        public List<TsmObjectDto> GetObjectsFromRemoteDirectory(
            string hl,
            string server,
            string node,
            string password)
        {
            TsmSession tsmSession = null;
            List<TsmObjectDto> result = new List<TsmObjectDto>();
            try
            {
                tsmSession = new TsmSession(server, node, password);
                foreach (string fileSpace in tsmSession.Proxy.GetFileSpaces())
                {
                    tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                    result.AddRange(tsmSession.Proxy.GetBackupInfo(hl, null, false, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList());
                }
            }
            finally
            {
                tsmSession?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Queries hl in a single file space on a pooled session, using the overload that takes no
        /// object type and passing true as its flag.
        /// </summary>
        public List<TsmObjectDto> GetObjectsFromRemoteStorage(string filespace, string hl)
        {
            List<TsmObjectDto> result = new List<TsmObjectDto>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                tsmSession.Proxy.ConnectToFileSpace(filespace);
                result = tsmSession.Proxy.GetBackupInfo(hl, null, true).Select(p => new TsmObjectDto(p)).ToList();
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
            return result;
        }

        /// <summary>
        /// Finds files whose low-level name matches ll under any high-level path ("*") as of
        /// pointInTime, within one file space of the pooled session.
        /// </summary>
        public List<TsmObjectDto> SearchFileFromRemoteStorage(
            string fileSpace,
            string ll,
            DateTime pointInTime)
        {
            List<TsmObjectDto> result = new List<TsmObjectDto>();
            TsmSession tsmSession = null;
            try
            {
                tsmSession = AcquireSession();
                tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                result.AddRange(tsmSession.Proxy.GetBackupInfoByPointInTime("*", ll, pointInTime, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList());
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
            return result;
        }

        /// <summary>
        /// Same search on a session built from server, node and password. The result is returned
        /// from inside try, and on failure the exception is rethrown to the caller.
        /// </summary>
        public List<TsmObjectDto> SearchFileFromWorkstation(
            string fileSpace,
            string ll,
            DateTime pointInTime,
            string server,
            string node,
            string password)
        {
            TsmSession tsmSession = null;
            try
            {
                List<TsmObjectDto> result = new List<TsmObjectDto>();
                tsmSession = new TsmSession(server, node, password);
                tsmSession.Proxy.ConnectToFileSpace(fileSpace);
                result.AddRange(tsmSession.Proxy.GetBackupInfoByPointInTime("*", ll, pointInTime, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList());
                return result;
            }
            catch
            {
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                tsmSession = null;
                throw;
            }
            finally
            {
                if (tsmSession != null)
                    TsmSessionProvider.Instance.FreeSession(tsmSession);
            }
        }

        /// <summary>
        /// Picks the session source by constructor: GetSession(true) for the parameterless form,
        /// otherwise a session keyed by the stored host and credentials.
        /// </summary>
        private TsmSession AcquireSession()
        {
            return _isLocal ? TsmSessionProvider.Instance.GetSession(true) : TsmSessionProvider.Instance.GetSession(_host, _username, _password);
        }

        /// <summary>
        /// Merges the listed directories with those from a second GetBackupInfo query on hl, and
        /// flags every entry of that second query IsDeleted. Entries are keyed by FullName, so two
        /// listed entries with the same FullName make Dictionary.Add throw. A second-query entry
        /// counts only if it was backed up at or before pointInTime. It then fills a missing name
        /// or replaces an entry with a strictly older BackupDate.
        /// </summary>
        private List<TsmObjectDto> AddDeletedDirectory(
            string hl,
            List<TsmObjectDto> existingFileList,
            DateTime pointInTime,
            TsmSession tsmSession)
        {
            var dictionary = new Dictionary<string, TsmObjectDto>();
            foreach (TsmObjectDto tsmObjectDto in existingFileList)
                dictionary.Add(tsmObjectDto.FullName, tsmObjectDto);
            foreach (TsmObjectDto deletedObject in tsmSession.Proxy.GetBackupInfo(hl, false, TsmObjectType.DIRECTORY).Select(p => new TsmObjectDto(p)).ToList())
            {
                deletedObject.IsDeleted = true;
                // Example: a listed entry dated the 5th and a second-query entry dated the 7th,
                // with pointInTime the 10th, keep the 7th one. If the second entry were dated the
                // 12th it would be skipped. An equal date keeps the listed entry.
                if (deletedObject.BackupDate <= pointInTime)
                {
                    if (!dictionary.ContainsKey(deletedObject.FullName))
                        dictionary.Add(deletedObject.FullName, deletedObject);
                    else if (dictionary[deletedObject.FullName].BackupDate < deletedObject.BackupDate)
                        dictionary[deletedObject.FullName] = deletedObject;
                }
            }
            // The result holds one entry per FullName, taken from the dictionary's values.
            existingFileList = dictionary.Select(v => v.Value).ToList();
            return existingFileList;
        }

        /// <summary>
        /// Same merge as AddDeletedDirectory, except the second query asks for objects of type
        /// FILE.
        /// </summary>
        private List<TsmObjectDto> AddDeletedFiles(
            string hl,
            List<TsmObjectDto> existingFileList,
            DateTime pointInTime,
            TsmSession tsmSession)
        {
            var dictionary = new Dictionary<string, TsmObjectDto>();
            foreach (TsmObjectDto tsmObjectDto in existingFileList)
                dictionary.Add(tsmObjectDto.FullName, tsmObjectDto);
            foreach (TsmObjectDto deletedObject in tsmSession.Proxy.GetBackupInfo(hl, false, TsmObjectType.FILE).Select(p => new TsmObjectDto(p)).ToList())
            {
                deletedObject.IsDeleted = true;
                if (deletedObject.BackupDate <= pointInTime)
                {
                    if (!dictionary.ContainsKey(deletedObject.FullName))
                        dictionary.Add(deletedObject.FullName, deletedObject);
                    else if (dictionary[deletedObject.FullName].BackupDate < deletedObject.BackupDate)
                        dictionary[deletedObject.FullName] = deletedObject;
                }
            }
            existingFileList = dictionary.Select(v => v.Value).ToList();
            return existingFileList;
        }
    }
}
