using System;
using Tallatix.Kodo.Core.Services.Tsm;
using Tallatix.TsmApi.Net;

namespace Tallatix.Kodo.Core.Infrastructure.Tsm
{
    /// <summary>
    /// One signed-on session of a node with the storage manager.
    /// </summary>
    public class TsmSession : IDisposable
    {
        /// <summary>
        /// Signs on at the port of the current settings.
        /// </summary>
        public TsmSession(string server, string node, string password)
            : this(server, TsmSessionProvider.Instance.Port, node, password)
        {
        }

        public TsmSession(string server, int port, string node, string password)
        {
            Key = GetKey(server, port, node, password);
            Proxy = new TsmProxy(server, port, node, password);
        }

        public TsmProxy Proxy { get; }

        /// <summary>
        /// The server, port, node and password the session was opened with; the pool keeps sessions by it.
        /// </summary>
        internal string Key { get; }

        internal static string GetKey(string server, int port, string node, string password)
        {
            return string.Join("\n", server?.ToLowerInvariant(), port, node?.ToUpperInvariant(), password);
        }

        public void Dispose()
        {
            Proxy.Dispose();
        }
    }
}
