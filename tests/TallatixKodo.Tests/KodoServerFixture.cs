using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TallatixKodo.Tests
{
    /// <summary>
    /// Runs the management-server stand-in (stubs/KodoServer) on a free port of 127.0.0.1 with a
    /// fresh data folder holding one user and one device; it is built first when it is not yet.
    /// </summary>
    public class KodoServerFixture : IDisposable
    {
        public const string UserGuid = "5d0c7a3e-1f2b-4c3d-9e8f-0a1b2c3d4e5f";
        public const string UserEmail = "anna@example.test";
        public const string UserPassword = "Secret1pass";
        public const string DeviceGuid = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0";

        private readonly Process _server;

        public KodoServerFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TallatixKodo.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var project = Path.Combine(root, "stubs", "KodoServer");
            var dll = Path.Combine(project, "bin", "Debug", "net10.0", "KodoServer.dll");
            if (!File.Exists(dll))
                Run("dotnet", $"build \"{project}\"", project).WaitForExit();

            var data = Path.Combine(Path.GetTempPath(), "KodoServer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "state.json"),
                $"{{\"users\":[{{\"guid\":\"{UserGuid}\",\"email\":\"{UserEmail}\",\"firstName\":\"Anna\",\"lastName\":\"Nowak\",\"password\":\"{UserPassword}\"}}]," +
                $"\"devices\":[{{\"guid\":\"{DeviceGuid}\",\"userGuid\":\"{UserGuid}\",\"deviceId\":\"D1\",\"name\":\"DESK\",\"clientId\":\"c1\",\"clientSecret\":\"s1\"}}]}}");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _server = Run("dotnet", $"\"{dll}\" {port} \"{data}\"", project);
            string line;
            do
            {
                line = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("KodoServer did not start");
            } while (!line.Contains("listening"));
            Server = "127.0.0.1:" + port;
        }

        public string Server { get; }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        private static Process Run(string file, string arguments, string directory)
        {
            return Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = directory
            });
        }
    }
}
