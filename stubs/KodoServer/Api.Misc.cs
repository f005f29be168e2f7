// Stands in for the management server's devices, users and photos, tags, device events, logs and installer packages
// (DevicesService, UserService, TagRestService, DeviceEventService, FileStoreService, UpdateService's download).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace KodoServer;

public partial class Api
{
    private object Stats(Device d)
    {
        var objects = S.Objects.Where(o => o.DeviceGuid == d.Guid).ToList();
        var versions = objects.SelectMany(o => o.Versions).ToList();
        return new
        {
            totalData = versions.Sum(v => v.Size),
            totalDataDedup = versions.GroupBy(v => v.Hash ?? v.Guid).Sum(g => g.First().Size),
            totalFiles = objects.Count,
            activeFiles = objects.Count(o => o.At(Store.Now) != null)
        };
    }

    private object DeviceRecord(Device d)
    {
        var objects = S.Objects.Where(o => o.DeviceGuid == d.Guid).ToList();
        return new
        {
            activeFiles = objects.Count(o => o.At(Store.Now) != null), deviceOS = "WINDOWS", guid = d.Guid,
            lastBackupTime = d.LastBackupTime, name = d.Name, status = d.LastBackupTime > 0 ? "PROTECTED" : "UNPROTECTED",
            totalData = objects.SelectMany(o => o.Versions).Sum(v => v.Size), encrypted = d.Encrypted
        };
    }

    private Reply DeviceEvent(HttpContext ctx, JsonObject b)
    {
        var d = Current(ctx);
        var user = _store.UserOf(d);
        var record = new JsonObject
        {
            ["date"] = Store.Now, ["device"] = new JsonObject { ["guid"] = d.Guid, ["name"] = d.Name }, ["type"] = Str(b, "type"),
            ["guid"] = Guid.NewGuid().ToString(), ["level"] = "WARNING", ["message"] = Str(b, "type"),
            ["user"] = new JsonObject { ["guid"] = user?.Guid, ["name"] = user?.Email }
        };
        S.DeviceEvents.Add(record);
        return Plain(record);
    }

    private Reply StoreLog(HttpContext ctx, string text)
    {
        var dir = Path.Combine(_store.Dir, "logs", Current(ctx).Guid);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6] + ".log"), text ?? "");
        return Env(0);
    }

    private string Photo(string userGuid)
    {
        var dir = Path.Combine(_store.Dir, "photos");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, userGuid + "*").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == userGuid) : null;
    }

    private string PhotoMd5(User u) => Photo(u.Guid) is { } f ? Convert.ToHexString(MD5.HashData(File.ReadAllBytes(f))).ToLowerInvariant() : null;

    private List<object> Users(string sortBy)
    {
        Func<User, string> key = sortBy switch { "lastName" => u => u.LastName, "email" => u => u.Email, _ => u => u.FirstName };
        return S.Users.OrderBy(u => key(u) ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(u => (object)new { photoMD5 = PhotoMd5(u), companyRole = u.CompanyRole, firstName = u.FirstName, guid = u.Guid, lastName = u.LastName })
            .ToList();
    }

    private object UserDetails(User u) => new
    {
        companyRole = u.CompanyRole, email = u.Email, firstName = u.FirstName, guid = u.Guid, lastName = u.LastName,
        phoneNumber = u.PhoneNumber, photoMD5 = PhotoMd5(u)
    };

    /// <summary>download/kodoinstaller/global/{platform}/{version}/{arch}msi from packages/{platform}/{version}/{arch}.msi.</summary>
    private Reply Package(string[] seg)
    {
        if (seg.Skip(3).Any(s => s.Contains("..")))
            return NotFoundReply();
        var file = seg[5].EndsWith("msi") ? seg[5][..^3] + ".msi" : seg[5];
        return FileReply(Path.Combine(_store.Dir, "packages", seg[3], seg[4], file));
    }

    private object TagDto(Tag t)
    {
        var owner = S.Users.FirstOrDefault(u => u.Guid == t.OwnerGuid);
        return new
        {
            description = t.Description, guid = t.Guid, name = t.Name, scope = t.Scope ?? "USER",
            owner = owner == null ? null : new { guid = owner.Guid, name = owner.Email }
        };
    }

    private Reply AddTag(HttpContext ctx, JsonObject b)
    {
        var name = Str(b, "name");
        if (string.IsNullOrWhiteSpace(name) || S.Tags.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return new Reply(400, Envelope(InvalidRequest, "A tag needs a name of its own."));
        var tag = new Tag { Name = name, Description = Str(b, "description"), Scope = Str(b, "scope") ?? "USER", OwnerGuid = Current(ctx).UserGuid };
        S.Tags.Add(tag);
        return Plain(TagDto(tag));
    }

    private Reply EditTag(string guid, JsonObject b)
    {
        var tag = Tag(guid);
        if (tag == null)
            return NotFoundReply();
        var name = Str(b, "name");
        if (string.IsNullOrWhiteSpace(name) || S.Tags.Any(t => t != tag && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return new Reply(400, Envelope(InvalidRequest, "A tag needs a name of its own."));
        tag.Name = name;
        tag.Description = Str(b, "description");
        tag.Scope = Str(b, "scope") ?? tag.Scope;
        return Plain(TagDto(tag));
    }

    /// <summary>Empty body when deleted (DeleteWithErrorResponse reads a body as an error).</summary>
    private Reply DeleteTag(string guid)
    {
        var tag = Tag(guid);
        if (tag == null)
            return Error(NotFound, "Cannot find requested resource.");
        S.Tags.Remove(tag);
        foreach (var o in S.Objects.Where(o => o.Tags.Remove(guid)))
            _store.AddEvent("UPDATED", "PROTECTEDOBJECT", _store.DeviceByGuid(o.DeviceGuid), Details(o));
        return Empty();
    }
}
