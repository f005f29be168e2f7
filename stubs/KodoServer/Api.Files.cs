// Stands in for the management server's file store: uploads, deletions and downloads (res/file), listings, versions
// and search (list/*), and protected objects (protected-objects/*), answered from what the store keeps.
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;

namespace KodoServer;

public partial class Api
{
    private Reply PutFile(HttpContext ctx, string path, string upload)
    {
        var d = Current(ctx);
        var q = ctx.Request.Query;
        var h = ctx.Request.Headers;
        var noContent = q["noContent"] == "true";
        var o = ObjAt(d, path);
        var isNew = o == null;
        if (isNew)
            S.Objects.Add(o = new ProtectedObject { DeviceGuid = d.Guid, Path = path });
        var last = o.Versions.LastOrDefault();
        var v = new FileVersion
        {
            Created = Math.Max(Store.Now, (last?.Created ?? 0) + 1),
            Size = long.TryParse(h["Tallatix-length"], out var size) ? size : new FileInfo(upload).Length,
            DisplayName = h.ContainsKey("Tallatix-display-name") ? Uri.UnescapeDataString(h["Tallatix-display-name"].ToString()) : o.Name,
            LastWrite = long.TryParse(h["Tallatix-modification-time"], out var mod) ? mod : Store.Now / 1000,
            Hash = Header(h["tallatix-hashcode"]), Iv = Header(h["tallatix-ehashcode"]), KeyGuid = Header(q["encKey"]),
            HasContent = !noContent
        };
        if (!noContent)
            File.Move(upload, _store.Blob(v.Guid));
        o.Versions.Add(v);
        d.LastBackupTime = Store.Now;
        _store.AddEvent(isNew ? "CREATED" : "UPDATED", "PROTECTEDOBJECT", d, Details(o));
        return Env(0, new { elements = Element(o, v) });
    }

    private static string Header(StringValues v) => string.IsNullOrEmpty(v) ? null : v.ToString();

    private Reply DeleteFile(HttpContext ctx, string path)
    {
        var d = Current(ctx);
        var v = ObjAt(d, path)?.At(Store.Now);
        if (v == null)
            return Error(FileNotFound, "File not found.");
        v.Deleted = Store.Now;
        _store.AddEvent("DELETED", "PROTECTEDOBJECT", d, Details(ObjAt(d, path)));
        return Env(0);
    }

    /// <summary>A stored version: the one named by "version", else the one in force at "history", else the last.</summary>
    private Reply GetFile(HttpContext ctx, string path)
    {
        var q = ctx.Request.Query;
        var found = S.Objects.SelectMany(o => o.Versions.Select(v => (o, v))).FirstOrDefault(x => x.v.Guid == q["version"]);
        var v = found.v;
        if (v == null)
        {
            var o = ObjAt(Current(ctx), path);
            v = q.ContainsKey("history") ? o?.Versions.LastOrDefault(x => x.Created <= Seconds(q["history"])) : o?.Versions.LastOrDefault();
        }
        if (v == null || !v.HasContent)
            return new Reply(404, Envelope(FileNotFound, "File not found."));
        if (v.Encrypted && q["encryptedContent"] != "true")
            return new Reply(403, Envelope(PasswordNotSent, "The file is encrypted: ask for encryptedContent."));
        return FileReply(_store.Blob(v.Guid));
    }

    private Reply DeleteAll(string deviceGuid)
    {
        var d = _store.Device(deviceGuid);
        foreach (var o in S.Objects.Where(o => o.DeviceGuid == d.Guid).ToList())
            DropObject(d, o);
        return Empty();
    }

    private void DropObject(Device d, ProtectedObject o)
    {
        S.Objects.Remove(o);
        foreach (var v in o.Versions)
            File.Delete(_store.Blob(v.Guid));
        _store.AddEvent("DELETED", "PROTECTEDOBJECT", d, Details(o));
    }

    private static object List<T>(List<T> items) => new { length = items.Count, offset = 0, limit = 0, elements = items };

    private JsonObject Element(ProtectedObject o, FileVersion v) => new()
    {
        ["rel"] = "FILE", ["name"] = o.Name, ["displayName"] = v.DisplayName ?? o.Name, ["directory"] = "/" + o.Dir,
        ["elementSize"] = v.Size, ["hashCode"] = v.Hash, ["lastWriteTime"] = v.LastWrite, ["creationTime"] = v.Created / 1000,
        ["deleted"] = v.Deleted != 0, ["guid"] = v.Guid, ["fileId"] = o.Guid,
        ["url"] = $"res/file/{Encode(o.Path)}?history={v.Created / 1000}&version={v.Guid}"
    };

    private static JsonObject DirElement(string dir, string name) => new()
    {
        ["rel"] = "DIRECTORY", ["name"] = name, ["displayName"] = name, ["directory"] = dir.Length == 0 ? "" : "/" + dir, ["elementSize"] = 0,
        ["url"] = "list/dir/" + Encode(dir.Length == 0 ? name : dir + "/" + name)
    };

    /// <summary>Files of a directory as they were at a time (and its subdirectories, or all files below it).</summary>
    private Reply ListDir(Device d, string dir, bool recursive, long at, string type)
    {
        var alive = S.Objects.Where(o => o.DeviceGuid == d.Guid && o.At(at) != null).ToList();
        var below = alive.Where(o => dir.Length == 0 || o.Path.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)).ToList();
        var items = below.Where(o => recursive || o.Dir.Equals(dir, StringComparison.OrdinalIgnoreCase))
            .Select(o => Element(o, o.At(at))).ToList();
        if (!recursive)
        {
            var start = dir.Length == 0 ? 0 : dir.Length + 1;
            items.AddRange(below.Where(o => o.Path.IndexOf('/', start) > 0).Select(o => o.Path.Substring(start, o.Path.IndexOf('/', start) - start))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(n => DirElement(dir, n)));
        }
        if (!string.IsNullOrEmpty(type))
            items = items.Where(e => Str(e, "rel") == type).ToList();
        return Env(0, List(items));
    }

    private Reply ListAll(HttpContext ctx, JsonObject b)
    {
        var d = Current(ctx, Str(b, "deviceGuid"));
        var at = long.TryParse(Str(b, "pointInTime"), out var t) && t > 0 ? t * 1000 + 999 : Store.Now;
        var dir = Norm(Str(b, "directory"));
        return ListDir(d, dir, Str(b, "includeSubDirs") != "false", at, null);
    }

    private Reply Versions(HttpContext ctx, JsonObject b, string path)
    {
        var o = ObjAt(Current(ctx, Str(b, "deviceGuid")), path);
        var items = o == null ? new List<JsonObject>() : o.Versions.AsEnumerable().Reverse().Select(v => Element(o, v)).ToList();
        return Env(0, List(items));
    }

    private Reply Search(HttpContext ctx, JsonObject b)
    {
        var d = Current(ctx, Str(b, "deviceGuid"));
        var devices = Bool(b, "global") ? S.Devices.Where(x => x.UserGuid == d.UserGuid).Select(x => x.Guid).ToHashSet() : new HashSet<string> { d.Guid };
        var text = Str(b["filter"], "filter") ?? "";
        var extensions = (b["filter"]?["extensions"] as JsonArray)?.Select(e => e.ToString().TrimStart('.')).ToList() ?? new List<string>();
        var now = Store.Now;
        var items = S.Objects.Where(o => devices.Contains(o.DeviceGuid) && o.At(now) != null
                                         && o.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                                         && (extensions.Count == 0 || extensions.Any(x => o.Name.EndsWith("." + x, StringComparison.OrdinalIgnoreCase))))
            .Select(o => Element(o, o.At(now))).ToList();
        return Env(0, List(items));
    }

    // ---- protected objects

    private object VersionDetails(FileVersion v) => new
    {
        guid = v.Guid, creationDate = v.Created, deletionDate = v.Deleted, displayName = v.DisplayName, encrypted = v.Encrypted,
        fileSize = v.Size, hashCode = v.Hash, lastWriteDate = v.LastWrite * 1000
    };

    private JsonObject Details(ProtectedObject o)
    {
        var d = _store.DeviceByGuid(o.DeviceGuid);
        var user = _store.UserOf(d);
        var last = o.Versions.LastOrDefault();
        return new JsonObject
        {
            ["guid"] = o.Guid, ["name"] = o.Name, ["directory"] = "/" + o.Dir, ["type"] = "FILE",
            ["device"] = new JsonObject { ["guid"] = d?.Guid, ["name"] = d?.Name },
            ["user"] = new JsonObject { ["guid"] = user?.Guid, ["name"] = user?.Email },
            ["tags"] = new JsonArray(o.Tags.Select(Tag).Where(t => t != null).Select(t => (JsonNode)new JsonObject { ["guid"] = t.Guid, ["name"] = t.Name }).ToArray()),
            ["lastVersion"] = last == null ? null : System.Text.Json.JsonSerializer.SerializeToNode(VersionDetails(last), Store.Json)
        };
    }

    private Reply SearchObjects(HttpContext ctx, JsonObject b)
    {
        var q = ctx.Request.Query;
        var size = int.TryParse(q["size"], out var s) && s > 0 ? s : 30;
        var page = int.TryParse(q["page"], out var pg) && pg > 0 ? pg : 1;
        var at = long.TryParse(Str(b, "pointInTime"), out var t) && t > 0 ? (t < 100_000_000_000 ? t * 1000 + 999 : t) : Store.Now;
        var name = Str(b, "name");
        var dir = Str(b, "directory") == null ? null : Norm(Str(b, "directory"));
        var recursive = Bool(b, "recursive");
        var deleted = Str(b, "deleted");
        var types = (b["types"] as JsonArray)?.Select(x => x.ToString()).ToList();
        var found = S.Objects.Where(o =>
        {
            var alive = o.At(at) != null;
            return o.Versions.Any(v => v.Created <= at)
                   && (deleted == null || (deleted == "true") != alive)
                   && (name == null || o.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                   && (dir == null || o.Dir.Equals(dir, StringComparison.OrdinalIgnoreCase) || (recursive && o.Path.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)))
                   && (types == null || types.Count == 0 || types.Contains("FILE"));
        }).ToList();
        var sortBy = q["sortBy"].ToString();
        Func<ProtectedObject, string> key = sortBy.TrimStart('-', '+') switch
        {
            "directory" => o => o.Path,
            "lastWriteDate" => o => o.Versions.Last().LastWrite.ToString("D20"),
            "fileSize" => o => o.Versions.Last().Size.ToString("D20"),
            _ => o => o.Name
        };
        found = (sortBy.StartsWith("-") ? found.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : found.OrderBy(key, StringComparer.OrdinalIgnoreCase)).ToList();
        var lastPage = Math.Max(1, (found.Count + size - 1) / size);
        object Link(string rel, int n) => new { href = $"protected-objects/search?size={size}&page={n}", rel };
        var links = new List<object> { Link("self", page), Link("first", 1), Link("last", lastPage) };
        if (page > 1) links.Add(Link("prev", page - 1));
        if (page < lastPage) links.Add(Link("next", page + 1));
        var values = found.Skip((page - 1) * size).Take(size).Select(o =>
        {
            var v = o.Versions.LastOrDefault(x => x.Created <= at);
            var node = Details(o);
            node["deleted"] = o.At(at) == null;
            node["hidden"] = false;
            node["lastVersion"] = System.Text.Json.JsonSerializer.SerializeToNode(VersionDetails(v), Store.Json);
            if (v.KeyGuid != null) node["lastVersion"]!["encryptionKey"] = new JsonObject { ["guid"] = v.KeyGuid };
            node["versions"] = new JsonArray(o.Versions.Select(x => (JsonNode)new JsonObject
                { ["guid"] = x.Guid, ["creationDate"] = x.Created, ["deletionDate"] = x.Deleted, ["lastWriteDate"] = x.LastWrite * 1000 }).ToArray());
            return node;
        }).ToList();
        return Plain(new { _links = links, page, size, totalSize = found.Count, values });
    }

    private Reply PatchTags(string guid, JsonObject b)
    {
        var o = Obj(guid);
        if (o == null)
            return NotFoundReply();
        var tags = (b["tags"] as JsonArray)?.Select(t => Str(t, "guid")).ToList() ?? new List<string>();
        if (tags.Any(t => Tag(t) == null))
            return NotFoundReply();
        o.Tags = tags.Distinct().ToList();
        _store.AddEvent("UPDATED", "PROTECTEDOBJECT", _store.DeviceByGuid(o.DeviceGuid), Details(o));
        return Plain(Details(o));
    }

    private Reply ObjectsByTag(IQueryCollection q)
    {
        var tags = q["tags"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
        var found = S.Objects.Where(o => tags.All(o.Tags.Contains)
                                         && (!q.ContainsKey("device") || o.DeviceGuid == q["device"])
                                         && (!q.ContainsKey("user") || _store.DeviceByGuid(o.DeviceGuid)?.UserGuid == q["user"]));
        return Plain(found.Select(Details).ToList());
    }

    private Reply DeleteObject(string guid)
    {
        var o = Obj(guid);
        if (o == null)
            return Error(NotFound, "Cannot find requested resource.");
        DropObject(_store.DeviceByGuid(o.DeviceGuid), o);
        return Env(0);
    }
}
