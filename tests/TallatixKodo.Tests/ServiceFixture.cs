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
            _service.Start();
        }

        public static void Stop()
        {
            _service?.Halt();
            _service = null;
        }

        /// <summary>Points the started service at the server stand-in.</summary>
        public static ApiProxyService Connect()
        {
            EnsureStarted();
            var proxy = new ApiProxyService();
            proxy.Connect();
            return proxy;
        }

        private class HostedService : Tallatix.Kodo.Service.Service
        {
            public void Start() => OnStart(new string[0]);

            public void Halt() => OnStop();
        }
    }
}
