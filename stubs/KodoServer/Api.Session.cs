// Stands in for the management server's sessions, licence, deployment, account and encryption-key endpoints
// (LoginService, DeploymentService, DevicesService.SetDeviceName, UserService.SetPassword, KerberosRestService,
// BackupRESTService's key calls).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KodoServer;

public partial class Api
{
    /// <summary>
    /// Always refuses the licence with TrialExpired: the login answer decides the licence, and this stand-in never
    /// grants one. The presented credentials still name the device, which the session cookie then identifies.
    /// </summary>
    private Reply Login(HttpContext ctx, JsonObject b)
    {
        var d = S.Devices.FirstOrDefault(x => x.ClientId != null && x.ClientId == Str(b, "clientId") && x.ClientSecret == Str(b, "clientSecret"));
        var user = S.Users.FirstOrDefault(u => u.Email != null && u.Email.Equals(Str(b, "userName"), StringComparison.OrdinalIgnoreCase));
        if (d == null && user != null && user.Password == Str(b, "password"))
            d = S.Devices.FirstOrDefault(x => x.UserGuid == user.Guid && x.DeviceId == Str(b, "deviceId"))
                ?? Register(user, Str(b, "deviceId"), Str(b, "deviceAlias"));
        var session = Guid.NewGuid().ToString("N");
        if (d != null)
        {
            S.Sessions[session] = d.Guid;
            S.LastDevice = d.Guid;
        }
        ctx.Response.Cookies.Append(Cookie, session, new CookieOptions { Path = "/", HttpOnly = true, Secure = true });
        return Error(TrialExpired, "The trial period of your organization has expired.");
    }

    private Device Register(User user, string deviceId, string name)
    {
        var d = new Device
        {
            UserGuid = user.Guid, DeviceId = deviceId, Name = name ?? "DEVICE", ClientId = Guid.NewGuid().ToString(),
            ClientSecret = Random(24), TsmNode = (name ?? "DEVICE").ToUpperInvariant(), TsmPassword = Random(12)
        };
        S.Devices.Add(d);
        _store.AddEvent("CREATED", "DEVICE", d, new JsonObject { ["guid"] = d.Guid, ["name"] = d.Name });
        return d;
    }

    /// <summary>
    /// Confirms a deployment token: base64 (padding optional) of a JWT or of a JSON object whose claims name this
    /// server ("kodoServer", host:port as the client calls it) and the user ("userName"), with an optional "exp" (s).
    /// </summary>
    private Reply ConfirmDeployment(HttpContext ctx, JsonObject b)
    {
        var token = Str(b, "token") ?? "";
        var claims = ReadToken(token);
        var server = Claim(claims, "server", "kodoServer", "host", "url", "iss");
        var userName = Claim(claims, "userName", "username", "user", "email", "sub", "unique_name", "upn");
        if (claims == null || server == null || userName == null || !SameServer(server, ctx.Request.Host.Value))
            return Error(InvalidToken, "Invalid deployment token provided.");
        if (long.TryParse(Claim(claims, "exp"), out var exp) && exp * 1000 < Store.Now)
            return Error(TokenExpired, "The deployment token has expired.");
        var deviceId = Str(b, "deviceId");
        var user = S.Users.FirstOrDefault(u => userName.Equals(u.Email, StringComparison.OrdinalIgnoreCase));
        if (user == null)
            S.Users.Add(user = new User { Email = userName, FirstName = userName.Split('@')[0] });
        var d = S.Devices.FirstOrDefault(x => x.UserGuid == user.Guid && x.DeviceId == deviceId);
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token.TrimEnd('='))));
        if (S.ConfirmedTokens.TryGetValue(key, out var confirmedFor) && confirmedFor != d?.Guid)
            return Error(TokenConfirmed, "The deployment token has already been confirmed.");
        d ??= Register(user, deviceId, Str(b, "name"));
        S.ConfirmedTokens[key] = d.Guid;
        S.LastDevice = d.Guid;
        return Env(0, new
        {
            clientId = d.ClientId, clientSecret = d.ClientSecret, tsmNodeName = d.TsmNode, tsmPassword = d.TsmPassword,
            tsmServerAddress = S.Settings.TsmAddress, tsmPort = S.Settings.TsmPort, userGuid = user.Guid
        });
    }

    private static JsonObject ReadToken(string token)
    {
        try
        {
            var text = token.Contains('.') ? token.TrimEnd('=') : Base64Text(token);
            if (text.Trim().StartsWith("{"))
                return JsonNode.Parse(text) as JsonObject;
            var parts = text.Trim().Split('.');
            return parts.Length == 3 ? JsonNode.Parse(Base64Text(parts[1])) as JsonObject : null;
        }
        catch (Exception e) when (e is FormatException || e is JsonException || e is ArgumentException)
        {
            return null;
        }
    }

    private static string Base64Text(string s)
    {
        s = s.Trim().TrimEnd('=').Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
    }

    private static string Claim(JsonObject claims, params string[] names) =>
        names.Select(n => claims?.FirstOrDefault(c => c.Key.Equals(n, StringComparison.OrdinalIgnoreCase)).Value)
            .Where(v => v != null).Select(v => v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()).FirstOrDefault();

    private static bool SameServer(string claimed, string host)
    {
        var s = claimed.Trim();
        if (s.Contains("://")) s = s.Substring(s.IndexOf("://") + 3);
        s = s.Split('/')[0];
        return s.Equals(host, StringComparison.OrdinalIgnoreCase);
    }

    private Reply SetPassword(JsonObject b)
    {
        var cookie = Str(b, "passwordCookie");
        var user = S.Users.FirstOrDefault(u => u.Email != null && u.Email.Equals(Str(b, "userName"), StringComparison.OrdinalIgnoreCase))
                   ?? S.Users.FirstOrDefault(u => !string.IsNullOrEmpty(cookie) && u.PasswordCookie == cookie);
        if (user == null || !((!string.IsNullOrEmpty(cookie) && cookie == user.PasswordCookie) || user.Password == null || user.Password == Str(b, "oldPassword")))
            return Error(IncorrectLogin, "Incorrect login or password.");
        var pw = Str(b, "newPassword") ?? "";
        var policy = S.Settings.PasswordPolicy;
        bool Wants(string k) => Str(policy, k) == "true";
        if (pw.Length < (int.TryParse(Str(policy, "minPasswordLength"), out var min) ? min : 0)
            || (Wants("useLowerCaseLetters") && !pw.Any(char.IsLower)) || (Wants("useUpperCaseLetters") && !pw.Any(char.IsUpper))
            || (Wants("useNumbers") && !pw.Any(char.IsDigit)) || (Wants("useSpecialCharacters") && pw.All(char.IsLetterOrDigit)))
            return Error(InvalidRequest, "The password does not meet the password policy.");
        user.Password = pw;
        user.PasswordCookie = null;
        return Env(0);
    }

    /// <summary>
    /// The session key: reads the device password, checks it against the device's key (the first exchange sets it)
    /// and answers the key wrapped for that password, with the key's guid.
    /// </summary>
    private Reply SessionKey(HttpContext ctx, JsonObject b)
    {
        var d = Current(ctx);
        var password = _keys.ReadPassword(Str(b, "privateKey") ?? "");
        if (password == null)
            return Error(PasswordNotSent, "The encryption password has not been sent.");
        var key = S.Keys.LastOrDefault(k => k.DeviceGuid == d.Guid);
        if (key == null)
            S.Keys.Add(key = new EncryptionKey { DeviceGuid = d.Guid, Blob = KeyExchange.Wrap(KeyExchange.NewFileKey(), d.Guid, password) });
        else if (KeyExchange.Unwrap(key.Blob, password) == null)
            return Error(IncorrectEncryptionPassword, "Incorrect encryption password has been provided.");
        return Plain(new { key = key.Blob, guid = key.Guid });
    }

    /// <summary>Empty body on success, as PutWithErrorResponse's callers expect; keys are wrapped anew.</summary>
    private Reply ChangeEncryptionPassword(string deviceGuid, JsonObject b)
    {
        var d = _store.Device(deviceGuid);
        var old = _keys.ReadPassword(Str(b, "oldPassword") ?? "");
        var password = _keys.ReadPassword(Str(b, "password") ?? "");
        if (old == null || password == null)
            return Error(PasswordNotSent, "The encryption password has not been sent.");
        var keys = S.Keys.Where(k => k.DeviceGuid == d.Guid).ToList();
        if (keys.Count == 0)
        {
            S.Keys.Add(new EncryptionKey { DeviceGuid = d.Guid, Blob = KeyExchange.Wrap(KeyExchange.NewFileKey(), d.Guid, password) });
            return Empty();
        }
        var opened = keys.Select(k => KeyExchange.Unwrap(k.Blob, old)).ToList();
        if (opened.Any(k => k == null))
            return Error(IncorrectEncryptionPassword, "Incorrect encryption password has been provided.");
        for (var i = 0; i < keys.Count; i++)
            keys[i].Blob = KeyExchange.Wrap(opened[i], d.Guid, password);
        return Empty();
    }

    private Reply SetEncryption(string deviceGuid, JsonObject b)
    {
        var d = _store.Device(deviceGuid);
        d.Encrypted = Bool(b, "value");
        S.Keys.RemoveAll(k => k.DeviceGuid == d.Guid);
        return Empty();
    }

    private Reply EncryptionDetails(string versionGuid)
    {
        var (o, v) = S.Objects.SelectMany(o => o.Versions.Select(v => (o, v))).FirstOrDefault(x => x.v.Guid == versionGuid);
        if (v == null)
            return NotFoundReply();
        var key = S.Keys.FirstOrDefault(k => k.Guid == v.KeyGuid) ?? S.Keys.LastOrDefault(k => k.DeviceGuid == o.DeviceGuid);
        return Plain(new { key = key?.Blob, eHashCode = v.Iv });
    }
}
