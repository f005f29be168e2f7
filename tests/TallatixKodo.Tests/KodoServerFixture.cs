using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Starts the server stand-in (stubs/KodoServer) once per test run, on a free port of 127.0.0.1 with a fresh data folder.
    /// The folder holds one user and one device of that user to begin with.
    /// </summary>
    public static class KodoServerFixture
    {
        public const string UserGuid = "5d0c7a3e-1f2b-4c3d-9e8f-0a1b2c3d4e5f";
        public const string UserEmail = "anna@example.test";
        public const string UserPassword = "Secret1pass";
        public const string DeviceGuid = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0";
        public const string DeviceClientId = "c1";
        public const string DeviceClientSecret = "s1";

        private static readonly Lazy<string> _address = new Lazy<string>(Start);

        /// <summary>host:port, as Settings.KodoServer holds it.</summary>
        public static string Address => _address.Value;

        public static string DataDir { get; } = Path.Combine(Path.GetTempPath(), "kodo-server-" + Guid.NewGuid().ToString("N"));

        private static readonly int _tsmPort = FreePort();

        /// <summary>The storage manager's port (tsmPort of the stand-in's settings); asking for it starts the stand-in.</summary>
        public static int TsmPort => Address == null ? 0 : _tsmPort;

        /// <summary>The checkout's root folder, which holds TallatixKodo.sln.</summary>
        public static string Root
        {
            get
            {
                var root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "TallatixKodo.sln")))
                    root = Path.GetDirectoryName(root);
                return root;
            }
        }

        private static string Start()
        {
            var project = Path.Combine(Root, "stubs", "KodoServer");
            var dll = Path.Combine(project, "bin", "Debug", "net10.0", "KodoServer.dll");
            if (!File.Exists(Path.Combine(project, "cert", "server.crt")))
                Run("bash", Path.Combine(project, "make-cert.sh"));
            if (!File.Exists(dll))
                Run("dotnet", "build " + Path.Combine(project, "KodoServer.csproj"));

            Directory.CreateDirectory(DataDir);
            File.WriteAllText(Path.Combine(DataDir, "state.json"),
                $"{{\"users\":[{{\"guid\":\"{UserGuid}\",\"email\":\"{UserEmail}\",\"firstName\":\"Anna\",\"lastName\":\"Nowak\",\"password\":\"{UserPassword}\"}}]," +
                $"\"devices\":[{{\"guid\":\"{DeviceGuid}\",\"userGuid\":\"{UserGuid}\",\"deviceId\":\"D1\",\"name\":\"DESK\",\"clientId\":\"{DeviceClientId}\",\"clientSecret\":\"{DeviceClientSecret}\"}}]," +
                $"\"settings\":{{\"tsmPort\":{_tsmPort}}}}}");

            int port = FreePort();
            Launch(DataDir, port);
            return "127.0.0.1:" + port;
        }

        /// <summary>Starts a built server stand-in on a port with a data folder; it ends with the test run.</summary>
        public static Process Launch(string dataDir, int port)
        {
            var dll = Path.Combine(Root, "stubs", "KodoServer", "bin", "Debug", "net10.0", "KodoServer.dll");
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{dataDir}\" {Process.GetCurrentProcess().Id}") { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables.Remove("MONO_IOMAP");
            var process = Process.Start(info);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch { } };
            var started = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) started.Set(); };
            process.BeginOutputReadLine();
            if (!started.Wait(TimeSpan.FromSeconds(60)))
                throw new InvalidOperationException("The server stand-in did not start");
            return process;
        }

        /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }
}
