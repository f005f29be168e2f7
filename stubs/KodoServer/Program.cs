var b = WebApplication.CreateBuilder();
b.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, int.Parse(args[0]), l => l.UseHttps(System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile("cert/server.crt", "cert/server.key"))));
var app = b.Build();
app.MapGet("/api/version", () => Results.Json(new { value = "x" }));
app.Run();
