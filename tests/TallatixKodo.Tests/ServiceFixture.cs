using System;
using System.Net.Sockets;
using System.Threading;
using Tallatix.Kodo.Core.Services;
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
            if (_service != null)
                return;
            _service = new HostedService();
            OnOwnThread(_service.Start);
            // Mono frees the port of a host stopped a moment ago a little late: the local API is opened again until it answers.
            for (int i = 0; i < 20 && !Listening(); i++)
            {
                Thread.Sleep(500);
                OnOwnThread(ApplicationService.Instance.StartLocalServices);
            }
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

        public static void Stop()
        {
            if (_service != null)
                OnOwnThread(_service.Halt);
            _service = null;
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
