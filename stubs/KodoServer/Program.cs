// Stands in for the management server (https://{Settings.KodoServer}/api/...) that the core's REST clients call:
// Infrastructure/Rest/RestService.cs, Services/Remote/HttpClientRestHelper.cs, KodoHttpRestClient.cs and Services/Remote/**.
// Usage: dotnet KodoServer.dll <port> <dataDir> [parentPid]; listens on https://127.0.0.1:<port> with the certificate that
// make-cert.sh writes to cert/. Prints "KodoServer listening on ..." once it answers.
// It also accepts TCP connections on the storage manager's address of its settings (tsmAddress:tsmPort, by default
// 127.0.0.1:1500), which the client pings before it sends; it does nothing with them: stubs/TsmApi keeps the objects.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using KodoServer;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: KodoServer <port> <dataDir> [parentPid]");
    return 2;
}

var certDir = FindCertDir(AppContext.BaseDirectory) ?? FindCertDir(Directory.GetCurrentDirectory());
if (certDir == null)
{
    Console.Error.WriteLine("cert/server.crt not found: run make-cert.sh first");
    return 2;
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key"));
    k.Listen(System.Net.IPAddress.Loopback, port, l => l.UseHttps(cert));
});
var app = builder.Build();
var store = new Store(Path.GetFullPath(args[1]));
var api = new Api(store);
app.Run(api.Handle);
var tsm = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(store.State.Settings.TsmAddress), store.State.Settings.TsmPort);
tsm.Start();
_ = Task.Run(async () =>
{
    while (true)
        (await tsm.AcceptTcpClientAsync()).Dispose();
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"KodoServer listening on https://127.0.0.1:{port}"));
// An optional third argument names a process (a test run) whose end stops the server.
if (args.Length > 2 && int.TryParse(args[2], out var parent))
    _ = Task.Run(async () =>
    {
        try { await System.Diagnostics.Process.GetProcessById(parent).WaitForExitAsync(); } catch (ArgumentException) { }
        app.Lifetime.StopApplication();
    });
app.Run();
return 0;

static string FindCertDir(string dir)
{
    for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
    {
        if (File.Exists(Path.Combine(d.FullName, "cert", "server.crt")))
            return Path.Combine(d.FullName, "cert");
    }
    return null;
}
