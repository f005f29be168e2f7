using System;
using System.Net.Sockets;
using System.Threading;
using Tallatix.Kodo.Core.Services.Api;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// The service as its host starts it (Service.OnStart) inside the test process, on the database of LocalDatabaseFixture
    /// and the local API endpoint of the tests' App.config; tests of the jobs call it through ApiProxyService.
    /// </summary>
    public static class ServiceFixture
    {
        private static HostedService _service;

        public static void EnsureStarted()
        {
            // A test's own stop command, or an event that stops the service, may have stopped ApplicationService.
            if (_service != null && Listening())
                return;
            Stop();
            _service = new HostedService();
            OnOwnThread(_service.Start);
        }

        public static void Stop()
        {
            if (_service != null)
            {
                OnOwnThread(_service.Halt);
                // Service's finalizer stops ApplicationService, the process's one instance, which a later start runs again.
                GC.SuppressFinalize(_service);
            }
            _service = null;
        }

        /// <summary>The local API's port in the tests' App.config.</summary>
        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 8741))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static ApiProxyService Connect()
        {
            EnsureStarted();
            var proxy = new ApiProxyService();
            proxy.Connect();
            return proxy;
        }

        /// <summary>
        /// As the service manager does: Mono's service host leaves a completed ambient transaction on the thread that
        /// opens or aborts it, and later units of work on that thread would fail.
        /// </summary>
        private static void OnOwnThread(Action action)
        {
            var thread = new Thread(() => action());
            thread.Start();
            thread.Join();
        }

        private class HostedService : Tallatix.Kodo.Service.Service
        {
            public void Start() => OnStart(new string[0]);

            public void Halt() => OnStop();
        }
    }
}
