// Stands in for the management server's REST API under /api/: the endpoints that the core's REST clients call, in the
// shapes they read: the envelope {errorCode, content} where the client reads RestResponseObject<T>, bare JSON where it
// reads plain, business errors as HTTP 200 with the code in the body, empty bodies where the client takes a body as an
// error. session/login always refuses the licence (TrialExpired, -3006); no other endpoint checks the session cookie.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KodoServer;

public record Reply(int Status, object Json = null, string File = null, string ContentType = null);

public partial class Api
{
    private const int TrialExpired = -3006, NotFound = -304, FileNotFound = -11001, InvalidRequest = -7,
        IncorrectLogin = -1001, InvalidToken = -3003, TokenConfirmed = -3004, TokenExpired = -3005,
        IncorrectEncryptionPassword = -15001, PasswordNotSent = -15003;
    private const string Cookie = "KODOSESSION";

    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly Store _store;
    private readonly KeyExchange _keys;

    public Api(Store store)
    {
        _store = store;
        _keys = new KeyExchange(Path.Combine(store.Dir, "server-key.txt"));
    }

    private State S => _store.State;

    public async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (!path.StartsWith("/api/"))
        {
            await Write(ctx, new Reply(404));
            return;
        }
        path = path.Substring(5);
        var method = ctx.Request.Method;
        string upload = null;
        JsonObject body = null;
        string text = null;
        if (method == "PUT" && path.StartsWith("res/file"))
        {
            upload = Path.Combine(_store.Dir, "blobs", Guid.NewGuid() + ".part");
            await using (var f = File.Create(upload))
                await ctx.Request.Body.CopyToAsync(f);
        }
        else if (method != "GET")
        {
            text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            try
            {
                body = JsonNode.Parse(text, NodeOptions) as JsonObject;
            }
            catch (JsonException)
            {
            }
        }
        body ??= new JsonObject(NodeOptions);
        Reply reply;
        lock (_store.Lock)
        {
            reply = Route(ctx, method, path, body, text, upload);
            _store.Save();
        }
        if (upload != null && File.Exists(upload))
            File.Delete(upload);
        await Write(ctx, reply);
    }

    private Reply Route(HttpContext ctx, string m, string p, JsonObject b, string text, string upload)
    {
        var q = ctx.Request.Query;
        string[] seg = p.Split('/');
        string g = seg.Length > 1 ? seg[1] : null;
        switch (m)
        {
            case "POST" when p == "session/login": return Login(ctx, b);
            case "POST" when p == "session/refresh": return Env(0);
            case "POST" when p == "session/deployment/confirmdesktop": return ConfirmDeployment(ctx, b);
            case "POST" when p == "session/setdevicealias":
                Current(ctx).Name = Str(b, "value");
                return Env(0);
            case "GET" when p == "session/passwordpolicy": return Env(0, S.Settings.PasswordPolicy);
            case "POST" when p == "session/setpassword": return SetPassword(b);
            case "GET" when p == "session/public-key": return Plain(new { value = _keys.PublicKey });
            case "POST" when p == "session": return SessionKey(ctx, b);
            case "POST" when p == "auth/kerberos-login":
                return new Reply(403, Envelope(IncorrectLogin, "The Kerberos ticket cannot be verified."));
            case "GET" when p == "version": return Plain(new { value = typeof(Api).Assembly.GetName().Version?.ToString() });
            case "PUT" when Is(seg, "devices", "*", "encryption-password"): return ChangeEncryptionPassword(g, b);
            case "PUT" when Is(seg, "devices", "*", "encryption"): return SetEncryption(g, b);
            case "DELETE" when Is(seg, "devices", "*", "protected-objects"): return DeleteAll(g);
            case "GET" when Is(seg, "protected-object-versions", "*", "encryption-details"): return EncryptionDetails(g);
            case "GET" when Is(seg, "users", "*", "devices"):
                return Plain(S.Devices.Where(d => d.UserGuid == g).Select(DeviceRecord).ToList());
            case "GET" when p == "device/storagestats": return Plain(Stats(Current(ctx)));
            case "GET" when p == "list/gosyncworkstations": return Env(0, new { elements = S.Workstations });
            case "GET" when Is(seg, "list", "gosyncworkstations", "*"):
                var names = S.Workstations.FirstOrDefault(w => Str(w, "workstationGuid") == seg[2])?["namespaces"] as JsonArray;
                return Env(0, List((names ?? new JsonArray()).Select(n => n.GetValue<string>()).ToList()));
            case "GET" when p == "backup/tsmdone":
                Current(ctx).LastBackupTime = Store.Now;
                return Env(0);
            case "POST" when p == "device/info":
                Current(ctx).Info = b.DeepClone();
                return Env(0);
            case "POST" when p == "device-events": return DeviceEvent(ctx, b);
            case "GET" when p == "device/tsm/sslcert": return FileReply(Path.Combine(_store.Dir, "tsm", "sslcert.arm"));
            case "PUT" when p.StartsWith("res/file"): return PutFile(ctx, Norm(p.Substring(8)), upload);
            case "DELETE" when p.StartsWith("res/file"): return DeleteFile(ctx, Norm(p.Substring(8)));
            case "GET" when p.StartsWith("res/file"): return GetFile(ctx, Norm(p.Substring(8)));
            case "PUT" when p == "logs/store": return StoreLog(ctx, text);
            case "POST" when p == "list/all": return ListAll(ctx, b);
            case "POST" when p == "list/search": return Search(ctx, b);
            case "POST" when p.StartsWith("list/dir"):
                return ListDir(Current(ctx, Str(b, "deviceGuid")), Norm(p.Substring(8)), q["includesubdirs"] == "true",
                    Seconds(q["pointintime"]), q["type"]);
            case "POST" when p.StartsWith("list/gosync"):
                var ws = Str(b, "goSyncWorkstationGuid") ?? Str(b, "deviceGuid");
                return ListDir(Current(ctx, ws), Norm(Str(b, "namespace") + "/" + p.Substring(11)), false, Seconds(q["pointintime"]), null);
            case "POST" when p.StartsWith("list/file"): return Versions(ctx, b, Norm(p.Substring(9)));
            case "POST" when p == "protected-objects/search": return SearchObjects(ctx, b);
            case "GET" when Is(seg, "protected-objects", "*", "versions"):
                var po = Obj(g);
                return po == null ? NotFoundReply() : Plain(po.Versions.Select(VersionDetails).ToList());
            case "PATCH" when Is(seg, "protected-objects", "*"): return PatchTags(g, b);
            case "GET" when Is(seg, "protected-objects", "*"): return Obj(g) is { } o ? Plain(Details(o)) : NotFoundReply();
            case "GET" when p == "protected-objects": return ObjectsByTag(q);
            case "DELETE" when Is(seg, "protected-objects", "*"): return DeleteObject(g);
            case "GET" when p == "tags": return Plain(S.Tags.Select(TagDto).ToList());
            case "POST" when p == "tags": return AddTag(ctx, b);
            case "GET" when Is(seg, "tags", "*"): return Tag(g) is { } t ? Plain(TagDto(t)) : NotFoundReply();
            case "PUT" when Is(seg, "tags", "*"): return EditTag(g, b);
            case "DELETE" when Is(seg, "tags", "*"): return DeleteTag(g);
            case "GET" when p == "events":
                long.TryParse(q["from"], out var from);
                var size = int.TryParse(q["size"], out var n) ? n : 200;
                return Plain(S.Events.Where(e => e["date"]!.GetValue<long>() >= from).OrderBy(e => e["date"]!.GetValue<long>()).Take(size).ToList());
            case "GET" when p == "users": return Plain(Users(q["sortBy"]));
            case "GET" when Is(seg, "users", "*"): return S.Users.FirstOrDefault(u => u.Guid == g) is { } u ? Plain(UserDetails(u)) : NotFoundReply();
            case "GET" when Is(seg, "res", "userphoto", "*"): return FileReply(Photo(seg[2]), "image/jpeg");
            case "GET" when p.StartsWith("download/kodoinstaller/global/") && seg.Length == 6: return Package(seg);
        }
        return NotFoundReply();
    }

    // ---- replies

    private static object Envelope(int code, string description = null) =>
        new { errorCode = code, content = description == null ? null : new { description, details = description } };

    private static Reply Env(int code, object content = null) => new(200, new { errorCode = code, content });

    private static Reply Error(int code, string description) => new(200, Envelope(code, description));

    private static Reply Plain(object o) => new(200, o);

    private static Reply Empty() => new(200);

    private static Reply NotFoundReply() => new(404, Envelope(NotFound, "Cannot find requested resource."));

    private static Reply FileReply(string file, string type = "application/octet-stream") =>
        file != null && File.Exists(file) ? new Reply(200, File: file, ContentType: type) : NotFoundReply();

    private static async Task Write(HttpContext ctx, Reply r)
    {
        ctx.Response.StatusCode = r.Status;
        if (r.File != null)
        {
            ctx.Response.ContentType = r.ContentType;
            ctx.Response.ContentLength = new FileInfo(r.File).Length;
            await ctx.Response.SendFileAsync(r.File);
        }
        else if (r.Json != null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(r.Json, Store.Json);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength = bytes.Length;
            await ctx.Response.Body.WriteAsync(bytes);
        }
        else
        {
            ctx.Response.ContentLength = 0;
        }
    }

    // ---- request helpers

    private static bool Is(string[] seg, params string[] pattern) =>
        seg.Length == pattern.Length && pattern.Select((x, i) => x == "*" ? seg[i].Length > 0 : x == seg[i]).All(v => v);

    private static string Str(JsonNode n, string key)
    {
        var v = n?[key];
        if (v == null) return null;
        return v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
    }

    private static bool Bool(JsonNode n, string key) => Str(n, key) is { } s && s.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>A path from a URL or body: backslashes as slashes, no leading or trailing slash ("C:/Users/a.txt").</summary>
    private static string Norm(string path) => (path ?? "").Replace('\\', '/').Trim('/');

    /// <summary>Seconds since the epoch as the end of that second in ms; now when absent.</summary>
    private static long Seconds(string s) => long.TryParse(s, out var v) && v > 0 ? v * 1000 + 999 : Store.Now;

    private static string Encode(string path) =>
        string.Join("/", path.Split('/').Select(x => Uri.EscapeDataString(x).Replace("%3A", "%3a")));

    private static string Random(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>The device a call is about: the one named, else the session's, else the last one seen.</summary>
    private Device Current(HttpContext ctx, string guid = null)
    {
        if (!string.IsNullOrEmpty(guid))
            return _store.Device(guid);
        if (ctx.Request.Cookies.TryGetValue(Cookie, out var session) && S.Sessions.TryGetValue(session, out var g) && _store.DeviceByGuid(g) != null)
            return _store.Device(g);
        return _store.Device(S.LastDevice ?? S.Devices.FirstOrDefault()?.Guid ?? Guid.NewGuid().ToString());
    }

    private ProtectedObject Obj(string guid) => S.Objects.FirstOrDefault(o => o.Guid == guid);

    private ProtectedObject ObjAt(Device d, string path) =>
        S.Objects.FirstOrDefault(o => o.DeviceGuid == d.Guid && o.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

    private Tag Tag(string guid) => S.Tags.FirstOrDefault(t => t.Guid == guid);
}
