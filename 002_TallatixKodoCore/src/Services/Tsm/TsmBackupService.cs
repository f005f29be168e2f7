/*
 * Sends file changes to a TSM server as backup objects, either as plain data or encrypted with a
 * caller-supplied key and IV. Both backup methods follow the same path: check the temporary file,
 * take a session from the shared TsmSessionProvider, map the change through TsmObjectDto to a
 * TsmObject, attach JSON metadata, connect to the filespace, then stream data between BeginBackup
 * and EndBackup. A session that ends in an error is closed, while one that succeeds is handed back
 * with FreeSession. TryConnectToFilespace may swap in a fresh session through its ref parameter,
 * so callers keep using the variable they passed.
 */
using Newtonsoft.Json;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Infrastructure.Tsm;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.TsmApi.Net;
using System;
using System.IO;
using System.Threading;

namespace Tallatix.Kodo.Core.Services.Tsm
{
    public class TsmBackupService : IDisposable
    {
        public TsmBackupService()
        {
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
        }

        #endregion

        internal void BackupObject(FileSystemChangeDto fileChangeDto)
        {
            // Changes of type VssFileSystemChangeDto skip this check; for any other change a
            // missing temporary file throws FileNotFoundException before a session is taken.
            if (!(fileChangeDto is VssFileSystemChangeDto) && !File.Exists(fileChangeDto.TemporaryFileName))
            {
                Log.Error("Temporary file {path} was not found", fileChangeDto.TemporaryFileName);
                throw new FileNotFoundException();
            }

            TsmSession session = null;
            try
            {
                session = AcquireSession();
                var tsmObjectDto = Mapper.Map<FileSystemChangeDto, TsmObjectDto>(fileChangeDto);
                var tsmObject = Mapper.Map<TsmObjectDto, TsmObject>(tsmObjectDto);

                // Both timestamps use the fixed 14-digit yyyyMMddHHmmss form and are stored with
                // the checksum as a JSON string in ObjInfo.
                var additionalInfo = new TsmObjectDto.ObjInfo()
                {
                    Date = tsmObjectDto.BackupDate.ToString("yyyyMMddHHmmss"),
                    ModificationDate = fileChangeDto.LastModyficationTime.ToString("yyyyMMddHHmmss"),
                    CheckSum = tsmObjectDto.CheckSum
                };
                 
                tsmObject.ObjInfo = JsonConvert.SerializeObject(additionalInfo);
                // Passed by ref because a failed connect can close this session and replace it;
                // the catch and finally below then act on the replacement.
                TryConnectToFilespace(tsmObject.FileSpace, ref session);
                session.Proxy.BeginBackup(tsmObject);

                fileChangeDto.GetData(data => session.Proxy.SendData(data));
                session.Proxy.EndBackup();
            }
            catch (Exception)
            {
                // Nulling the closed session keeps the finally block from also calling FreeSession
                // on it.
                TsmSessionProvider.Instance.CloseSession(session);
                session = null;
                throw;
            }
            finally
            {
                if (session != null)
                {
                    TsmSessionProvider.Instance.FreeSession(session);
                }
            }
        }

        internal long BackupAndEncryptObject(FileSystemChangeDto fileChangeDto, byte[] key, byte[] iv)
        {
            if (!(fileChangeDto is VssFileSystemChangeDto) && !File.Exists(fileChangeDto.TemporaryFileName))
            {
                Log.Debug("Temporary file {path} was not found", fileChangeDto.TemporaryFileName);
                throw new FileNotFoundException();
            }
            long size = 0;
            TsmSession session = null;
            try
            {
                session = AcquireSession();
                var tsmObjectDto = Mapper.Map<FileSystemChangeDto, TsmObjectDto>(fileChangeDto);
                var tsmObject = Mapper.Map<TsmObjectDto, TsmObject>(tsmObjectDto);

                var additionalInfo = new TsmObjectDto.ObjInfo()
                {
                    Date = tsmObjectDto.BackupDate.ToString("yyyyMMddHHmmss"),
                    ModificationDate = fileChangeDto.LastModyficationTime.ToString("yyyyMMddHHmmss"),
                    CheckSum = tsmObjectDto.CheckSum
                };

          
                tsmObject.ObjInfo = JsonConvert.SerializeObject(additionalInfo);
                TryConnectToFilespace(tsmObject.FileSpace, ref session);
                // The declared size is raised by 16 bytes before BeginBackup, so the server is
                // told a size 16 above the mapped one.
                tsmObject.Size += 16;
                session.Proxy.BeginBackup(tsmObject);

                // size sums the length of every encrypted chunk sent, e.g. chunks of 65536 and 112
                // bytes give 65648, and is returned only once EndBackup completes without an
                // exception.
                fileChangeDto.GetEncryptedData(data => {
                    session.Proxy.SendData(data);
                    size += data.Length;
                
                }, key,iv);
                session.Proxy.EndBackup();
            }
            catch (Exception)
            {
                TsmSessionProvider.Instance.CloseSession(session);
                session = null;
                throw;
            }
            finally
            {
                if (session != null)
                {
                    TsmSessionProvider.Instance.FreeSession(session);
                }
            }

            return size;

        }

        private TsmSession AcquireSession()
        {
            return TsmSessionProvider.Instance.GetSession(false);
        }

        /// <summary>
        /// On a TsmException it closes the session, waits 15 seconds, gets a new session and
        /// retries once; if the retry throws, that exception propagates without further handling.
        /// Any other exception closes the session and is rethrown.
        /// </summary>
        public void TryConnectToFilespace(string filespace, ref TsmSession tsmSession)
        {
            try
            {
               
                tsmSession.Proxy.ConnectToFileSpace(filespace);
             
            }
            catch (TsmException ex)
            {
                Log.Error(ex, "connect to filespace:");
                TsmSessionProvider.Instance.CloseSession(tsmSession);

                Thread.Sleep(15000);
                tsmSession = TsmSessionProvider.Instance.GetSession(false);
                tsmSession.Proxy.ConnectToFileSpace(filespace);
                return;
            }
            catch (Exception ex)
            {
               
                Log.Error(ex,"connect to filespace:");
                TsmSessionProvider.Instance.CloseSession(tsmSession);
                throw;
            }
            return;
        }
    }
}
