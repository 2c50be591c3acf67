// Stand-in for the MelvoVo service's data: users, billing accounts with their daily free tokens,
// sign-in grants, tools from the seed file, libraries, uploads, runs and stored files, all in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MelvoVoApi;

internal sealed class User
{
    public string Uid { get; set; }
    public string Email { get; set; }
    public DateTime Created { get; set; }
    /// <summary>The user's own personal account, then the teams they belong to.</summary>
    public List<Account> Accounts { get; } = new();
}

/// <summary>A billing account: personal (one per user) or a team (shared by its members).</summary>
internal sealed class Account
{
    public JsonObject Seed { get; set; }
    public string Id => (string)Seed["id"];
    public string Label => (string)Seed["label"] ?? Id;
    public long DailyTokens => (long)Seed["daily_tokens"];
    public List<LibraryEntry> Library { get; } = new();
    public List<UploadEntry> Uploads { get; } = new();

    private long _tokens;
    private DateTime _day;

    /// <summary>Tokens left today; a new day starts again from the free daily allowance.</summary>
    public long Balance(DateTime now)
    {
        if (_day != now.Date) { _tokens = DailyTokens; _day = now.Date; }
        return _tokens;
    }

    public void SetBalance(long tokens, DateTime now) { _tokens = tokens; _day = now.Date; }

    public void Charge(long tokens, DateTime now) => _tokens = Balance(now) - tokens;

    public bool Allows(string pluginKind)
        => Seed["plugin_kinds"] is JsonArray kinds && kinds.Any(k => (string)k == "*" || (string)k == pluginKind);

    public JsonObject View()
    {
        var view = (JsonObject)Seed.DeepClone();
        view.Remove("daily_tokens");
        return view;
    }
}

internal sealed class Tool
{
    public Tool(JsonObject seed)
    {
        Seed = seed;
        Fields = (JsonArray)seed["fields"];
        Hash = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Fields.ToJsonString())));
    }

    public JsonObject Seed { get; }
    public JsonArray Fields { get; }
    /// <summary>SHA-256 of the fields JSON: changes whenever the field schema does.</summary>
    public string Hash { get; }
    public string Id => (string)Seed["id"];
    public string Output => (string)Seed["output"];
    public long TokensPerResult => (long)Seed["tokens_per_result"];
    public int EstimatedSeconds => (int)Seed["average_gen_in_seconds"];
    public IEnumerable<string> TagIds => ((JsonArray)Seed["tool_tags"]).Select(t => (string)t);

    /// <summary>Every non-group field, in document order.</summary>
    public IEnumerable<JsonObject> Leaves => Flatten(Fields);

    private static IEnumerable<JsonObject> Flatten(JsonArray fields)
    {
        foreach (var field in fields.OfType<JsonObject>())
        {
            if ((bool?)field["isGroup"] == true)
            {
                foreach (var child in Flatten((JsonArray)field["fields"] ?? new JsonArray())) yield return child;
            }
            else yield return field;
        }
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
}

internal sealed class DeviceGrant
{
    public string DeviceCode { get; set; }
    public string UserCode { get; set; }
    public string PluginKind { get; set; }
    public DateTime Expires { get; set; }
    public int Interval { get; set; }
    public DateTime? LastPoll { get; set; }
    public User ApprovedBy { get; set; }
}

/// <summary>A signed-in device: what its refresh and id tokens stand for.</summary>
internal sealed class Device
{
    public string Id { get; set; }
    public User User { get; set; }
    public string PluginKind { get; set; }
}

internal sealed class LibraryEntry
{
    public string Id { get; set; }
    public string RunId { get; set; }
    public string Type { get; set; }
    public string FileId { get; set; }
    public string Url { get; set; }
    public string ThumbUrl { get; set; }
    public string MimeType { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string ToolId { get; set; }
    public DateTime Created { get; set; }
    public bool Favorited { get; set; }

    public object View() => new
    {
        id = Id, run_id = RunId, result_id = Id, type = Type, url = Url, thumb_url = ThumbUrl, mime_type = MimeType,
        width = Width, height = Height, tool_id = ToolId, created = Store.Iso(Created), favorited = Favorited,
    };
}

internal sealed class UploadEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string FileId { get; set; }
    public string MimeType { get; set; }
    public long SizeBytes { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string Url { get; set; }
    public string ThumbUrl { get; set; }
    public DateTime Created { get; set; }

    public object View() => new
    {
        id = Id, name = Name, mime_type = MimeType, size_bytes = SizeBytes, width = Width, height = Height,
        url = Url, thumb_url = ThumbUrl, created = Store.Iso(Created),
    };
}

internal sealed class Job
{
    public string Id { get; set; }
    public Account Account { get; set; }
    public string Status { get; set; } = "running";
    public DateTime Created { get; set; }
    public long Charged { get; set; }
    public List<object> Outputs { get; } = new();
    public object Error { get; set; }
}

/// <summary>A file behind a URL; its bytes are made on first use (seeded pictures are drawn only when fetched).</summary>
internal sealed class StoredFile
{
    public Lazy<byte[]> Content { get; set; }
    public byte[] Bytes => Content.Value;
    public string MimeType { get; set; }
}

/// <summary>Everything the server knows. Not thread-safe: <see cref="ApiServer"/> serialises access.</summary>
internal sealed class Store
{
    private int _counter;

    public Store(JsonObject seed, string baseUrl)
    {
        Seed = seed;
        BaseUrl = baseUrl;
        Tools = ((JsonArray)seed["tools"]).Select(t => new Tool((JsonObject)t)).ToList();
        Teams = ((JsonArray)seed["accounts"]).OfType<JsonObject>().Where(a => (string)a["kind"] != "PERSONAL")
            .Select(a => NewAccount(a)).ToList();
    }

    public JsonObject Seed { get; }
    public string BaseUrl { get; }
    public List<Tool> Tools { get; }
    public List<Account> Teams { get; }
    public List<User> Users { get; } = new();
    public Dictionary<string, DeviceGrant> DeviceGrants { get; } = new();
    public Dictionary<string, Device> RefreshTokens { get; } = new();
    public Dictionary<string, (Device Device, DateTime Expires)> IdTokens { get; } = new();
    public Dictionary<string, Job> Jobs { get; } = new();
    public Dictionary<string, Job> IdempotencyKeys { get; } = new();
    public Dictionary<string, StoredFile> Files { get; } = new();

    public static DateTime Now => DateTime.UtcNow;

    public static string Iso(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public string NextId(string prefix) => prefix + "_" + (++_counter).ToString("x6");

    public static string Secret(string prefix)
    {
        var bytes = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return prefix + "_" + string.Concat(bytes.Select(b => b.ToString("x2")));
    }

    /// <summary>The user with this email; a new one (personal account with a seeded library, and the seed's teams) when unknown.</summary>
    public User UserByEmail(string email)
    {
        var user = Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        if (user != null) return user;
        user = new User { Uid = NextId("usr"), Email = email, Created = Now };
        var personal = ((JsonArray)Seed["accounts"]).OfType<JsonObject>().First(a => (string)a["kind"] == "PERSONAL");
        user.Accounts.Add(NewAccount(personal));
        user.Accounts.AddRange(Teams);
        Users.Add(user);
        return user;
    }

    public Tool FindTool(string id)
        => Tools.FirstOrDefault(t => t.Id == id) ?? throw new ApiError(404, "TOOL_NOT_FOUND", $"No tool '{id}'.");

    /// <summary>Keeps the file <paramref name="content"/> makes under a new file id and answers its URL.</summary>
    public (string Id, string Url) PutFile(Func<byte[]> content, string mimeType, string extension)
    {
        var id = NextId("file") + extension;
        Files[id] = new StoredFile { Content = new Lazy<byte[]>(content), MimeType = mimeType };
        return (id, BaseUrl + "/files/" + id);
    }

    /// <summary>
    /// Adds a PNG picture and its thumbnail, both drawn by <paramref name="draw"/> at their size, as a library
    /// entry of <paramref name="account"/> (newest first); <paramref name="drawNow"/> draws them before returning.
    /// </summary>
    public LibraryEntry AddImage(Account account, int width, int height, Func<int, int, System.Drawing.Bitmap> draw, bool drawNow,
        string toolId, string runId, DateTime created, bool favorited = false)
    {
        byte[] Png(int w, int h) { using var image = draw(w, h); return Media.Png(image); }
        var scale = Math.Min(1.0, (double)Media.ThumbEdge / Math.Max(width, height));
        var file = PutFile(() => Png(width, height), "image/png", ".png");
        var thumb = PutFile(() => Png(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale))), "image/png", ".png");
        if (drawNow) _ = Files[file.Id].Bytes.Length + Files[thumb.Id].Bytes.Length;
        var entry = new LibraryEntry
        {
            Id = NextId("gen"), RunId = runId, Type = "IMG", FileId = file.Id, Url = file.Url, ThumbUrl = thumb.Url,
            MimeType = "image/png", Width = width, Height = height, ToolId = toolId, Created = created, Favorited = favorited,
        };
        Insert(account, entry);
        return entry;
    }

    public static void Insert(Account account, LibraryEntry entry)
    {
        var at = account.Library.FindIndex(e => e.Created < entry.Created);
        account.Library.Insert(at < 0 ? account.Library.Count : at, entry);
    }

    private Account NewAccount(JsonObject seed)
    {
        var account = new Account { Seed = seed };
        var i = 0;
        foreach (var item in ((JsonArray)Seed["library"]).OfType<JsonObject>())
        {
            var picture = (account.Id + ++i).GetHashCode();
            AddImage(account, (int)item["width"], (int)item["height"], (w, h) => Media.Plain(w, h, picture), false,
                (string)item["tool_id"], NextId("run"), Now.AddDays(-(double)item["days_ago"]), (bool?)item["favorited"] == true);
        }
        return account;
    }
}
