/*
 * Deletes one backup object from a TSM server: it takes a session from the shared
 * TsmSessionProvider, maps the TsmObjectDto to a TsmObject, connects to that object's filespace
 * and deletes it.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Mapping;
using Tallatix.Kodo.Core.Infrastructure.Tsm;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.TsmApi.Net;
using System;

namespace Tallatix.Kodo.Core.Services.Tsm
{
    public class TsmDeleteService : IDisposable
    {
        public TsmDeleteService()
        {
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
        }

        #endregion

        public void DeleteObject(TsmObjectDto tsmObjectDto)
        {
            TsmSession session = null;
            try
            {
                session = AcquireSession();
                var tsmObject = Mapper.Map<TsmObjectDto, TsmObject>(tsmObjectDto);

                // Unlike the backup path, there is no retry here: a failed connect goes straight
                // to the catch.
                session.Proxy.ConnectToFileSpace(tsmObject.FileSpace);
                session.Proxy.Delete(tsmObject);
            }
            catch (Exception e)
            {
                Log.Debug(e, "Error Delete TSM Object: file {path}", tsmObjectDto.FullName);
                // A session that threw is closed rather than freed, and nulled so the finally
                // block skips FreeSession.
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

        private TsmSession AcquireSession()
        {
            return TsmSessionProvider.Instance.GetSession(false);
        }
    }
}
