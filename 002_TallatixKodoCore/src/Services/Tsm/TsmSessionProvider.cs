using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Tsm;
using Tallatix.TsmApi.Net;

namespace Tallatix.Kodo.Core.Services.Tsm
{
    /// <summary>
    /// Pool of storage-manager sessions: for this device's node, to the server and port of the settings, at most
    /// Settings.MaxSessions at a time; for other nodes (browsing other workstations) by host and credentials.
    /// </summary>
    public class TsmSessionProvider : GlobalService, IDisposable
    {
        private static readonly TsmSessionProvider _instance = new TsmSessionProvider();

        private readonly object _locker = new object();

        /// <summary>
        /// Every open session of the pool, in use or free.
        /// </summary>
        private readonly List<TsmSession> _sessions = new List<TsmSession>();

        private readonly List<TsmSession> _freeSessions = new List<TsmSession>();

        private TsmSessionProvider()
        {
        }

        public static TsmSessionProvider Instance
        {
            get { return _instance; }
        }

        internal int Port
        {
            get { return Settings.Port; }
        }

        /// <summary>
        /// A session of this device's node. With wait, a call finding all sessions in use waits for one to be freed;
        /// without, it fails at once.
        /// </summary>
        public TsmSession GetSession(bool wait)
        {
            return GetSession(Settings.Server, Settings.NodeName, Settings.GetPassword(), wait);
        }

        public TsmSession GetSession(string host, string user, string pwd)
        {
            return GetSession(host, user, pwd, true);
        }

        /// <summary>
        /// Gives the session back to the pool; one the pool does not hold (closed meanwhile, or opened directly) is
        /// signed off.
        /// </summary>
        public void FreeSession(TsmSession session)
        {
            if (session == null)
                return;
            lock (_locker)
            {
                if (_sessions.Contains(session))
                {
                    if (!_freeSessions.Contains(session))
                        _freeSessions.Add(session);
                    Monitor.PulseAll(_locker);
                    return;
                }
            }
            DisposeSession(session);
        }

        /// <summary>
        /// Signs the session off and drops it from the pool; null is allowed (nothing was acquired).
        /// </summary>
        public void CloseSession(TsmSession session)
        {
            if (session == null)
                return;
            lock (_locker)
            {
                _sessions.Remove(session);
                _freeSessions.Remove(session);
                Monitor.PulseAll(_locker);
            }
            DisposeSession(session);
        }

        /// <summary>
        /// Signs off the free sessions; those in use leave the pool and are signed off when freed.
        /// </summary>
        public void CloseALLSession()
        {
            List<TsmSession> free;
            lock (_locker)
            {
                free = _freeSessions.ToList();
                _freeSessions.Clear();
                _sessions.Clear();
                Monitor.PulseAll(_locker);
            }
            free.ForEach(DisposeSession);
        }

        /// <summary>
        /// Whether the node can sign on to the host with the password.
        /// </summary>
        public bool IsAuthenticated(string host, string user, string pwd)
        {
            try
            {
                using (new TsmSession(host, Port, user, pwd))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TSM authentication of node {node} on {host} failed", user, host);
                return false;
            }
        }

        /// <summary>
        /// After a policy change (server, port or node): drops the sessions of the previous settings; new ones open on
        /// demand with the current settings.
        /// </summary>
        public void Init()
        {
            CloseALLSession();
        }

        public void Dispose()
        {
            CloseALLSession();
        }

        private TsmSession GetSession(string host, string node, string password, bool wait)
        {
            var port = Port;
            var key = TsmSession.GetKey(host, port, node, password);
            lock (_locker)
            {
                while (true)
                {
                    var session = _freeSessions.FirstOrDefault(s => s.Key == key);
                    if (session != null)
                    {
                        _freeSessions.Remove(session);
                        return session;
                    }
                    if (_sessions.Count(s => s.Key == key) < Math.Max(1, Settings.MaxSessions))
                    {
                        session = new TsmSession(host, port, node, password);
                        _sessions.Add(session);
                        return session;
                    }
                    if (!wait)
                        throw new TsmException("All " + Settings.MaxSessions + " TSM sessions are in use");
                    Monitor.Wait(_locker);
                }
            }
        }

        private static void DisposeSession(TsmSession session)
        {
            try
            {
                session.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TSM sign-off failed");
            }
        }
    }
}
