// Stand-in for the MelvoVo API (plugin-api-v1 under /api/v2): an HttpListener server on 127.0.0.1 that
// signs devices in, serves tools, kits and tags from the seed file, bills runs against a daily free token
// allowance, computes outputs from each request, and keeps libraries, uploads and files in memory.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelvoVoApi;

/// <summary>A refusal: an HTTP status with the plugin-api-v1 error envelope's code and message.</summary>
public sealed class ApiError : Exception
{
    public ApiError(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}

public sealed class ApiServer : IDisposable
{
    private static readonly (string Name, double Ratio)[] Aspects =
    {
        ("1:1", 1), ("16:9", 16 / 9.0), ("2:1", 2), ("3:2", 1.5), ("4:3", 4 / 3.0), ("21:9", 21 / 9.0),
        ("9:16", 9 / 16.0), ("2:3", 2 / 3.0), ("3:4", 0.75),
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Store _store;

    private ApiServer(int port, JsonObject seed)
    {
        Port = port;
        _store = new Store(seed, BaseUrl);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    /// <summary>Starts a server on <paramref name="port"/> (0 = a free one) with the seed file (default: seed.json beside this assembly).</summary>
    public static ApiServer Start(int port = 0, string seedPath = null)
    {
        // CodeBase, not Location: a test runner may run a shadow copy of this assembly without the seed beside it.
        seedPath ??= Path.Combine(Path.GetDirectoryName(new Uri(typeof(ApiServer).Assembly.CodeBase).LocalPath)!, "seed.json");
        var seed = (JsonObject)JsonNode.Parse(File.ReadAllText(seedPath));
        return new ApiServer(port == 0 ? FreePort() : port, seed);
    }

    public int Port { get; }

    /// <summary>The API root the plug-in is pointed at, e.g. http://127.0.0.1:5077/api/v2.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/api/v2";

    /// <summary>For tests only (nothing over HTTP can do this): sets what a user's billing account has left today.</summary>
    public void SetBalance(string userId, string accountId, long tokens)
    {
        lock (_gate)
        {
            var user = _store.Users.FirstOrDefault(u => u.Uid == userId) ?? throw new ArgumentException("Unknown user " + userId);
            var account = user.Accounts.FirstOrDefault(a => a.Id == accountId) ?? throw new ArgumentException("Unknown account " + accountId);
            account.SetBalance(tokens, Store.Now);
        }
    }

    /// <summary>For tests only: awaited with each request's path before it is answered, as a slow network holds a
    /// request; when it fails, the request is answered as a failing server answers (500, with its message).</summary>
    public Func<string, Task> Network { get; set; }

    public void Dispose() => _listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            Network?.Invoke(context.Request.Url.AbsolutePath).GetAwaiter().GetResult();
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            lock (_gate) reply = Route(context.Request, body.ToArray());
        }
        catch (ApiError e)
        {
            reply = Reply.Json(e.Status, new { error = new { code = e.Code, message = e.Message, retryable = false } });
        }
        catch (Exception e)
        {
            reply = Reply.Json(500, new { error = new { code = "INTERNAL", message = e.Message, retryable = true } });
        }

        try
        {
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Bytes.Length;
            response.OutputStream.Write(reply.Bytes, 0, reply.Bytes.Length);
            response.Close();
        }
        catch (Exception)
        {
            // The caller went away.
        }
    }

    private Reply Route(HttpListenerRequest request, byte[] body)
    {
        var path = request.Url.AbsolutePath;
        if (!path.StartsWith("/api/v2/", StringComparison.Ordinal)) throw new ApiError(404, "NOT_FOUND", "No such endpoint.");
        var s = path.Substring("/api/v2/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
        var q = request.QueryString;
        var caller = s[0] is "plugin" or "tools" ? Caller(request) : default;
        return (request.HttpMethod, s) switch
        {
            ("POST", ["auth", "device", "start"]) => StartDevice(ReadJson(body)),
            ("GET", ["auth", "device", "poll"]) => PollDevice(q["device_code"]),
            ("GET", ["device"]) => ApproveDevice(q["user_code"], q["email"]),
            ("POST", ["auth", "token", "refresh"]) => RefreshToken(ReadJson(body)),
            ("GET", ["files", var id]) => GetFile(id),
            ("GET", ["tools"]) => Kits(),
            ("GET", ["plugin", "me"]) => Me(caller),
            ("GET", ["plugin", "tools"]) => Page(_store.Tools, t => t.Id, q, Summary),
            ("GET", ["plugin", "tools", var id]) => ToolDetail(id),
            ("POST", ["plugin", "tools", var id, "preview-cost"]) => PreviewCost(caller, id, ReadJson(body)),
            ("POST", ["plugin", "tools", var id, "generate"]) => Generate(caller, id, request, body),
            ("GET", ["plugin", "generations", var id]) => Generation(caller, id),
            ("GET", ["plugin", "tool-tags"]) => TagList(),
            ("GET", ["plugin", "library"]) => Library(caller, q),
            ("GET", ["plugin", "uploads"]) => Page(caller.Account.Uploads, u => u.Id, q, u => u.View()),
            ("POST", ["plugin", "uploads"]) => CreateUpload(caller, request, body),
            _ => throw new ApiError(404, "NOT_FOUND", "No such endpoint."),
        };
    }

    // ---- sign-in

    private Reply StartDevice(JsonObject body)
    {
        var device = (JsonObject)_store.Seed["device"];
        var grant = new DeviceGrant
        {
            DeviceCode = Store.Secret("dc"),
            UserCode = UserCode(),
            PluginKind = (string)body["plugin_kind"] ?? throw new ApiError(422, "MISSING_PLUGIN_KIND", "plugin_kind is required."),
            Expires = Store.Now.AddSeconds((int)device["expires_in"]),
            Interval = (int)device["interval"],
        };
        _store.DeviceGrants[grant.DeviceCode] = grant;
        return Reply.Json(200, new
        {
            device_code = grant.DeviceCode,
            user_code = grant.UserCode,
            verification_url = BaseUrl + "/device?user_code=" + grant.UserCode,
            expires_in = (int)device["expires_in"],
            interval = grant.Interval,
        });
    }

    private static string UserCode()
    {
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        var bytes = Encoding.ASCII.GetBytes(Store.Secret("x").Substring(2));
        var code = new string(bytes.Take(8).Select(b => letters[b % letters.Length]).ToArray());
        return code.Substring(0, 4) + "-" + code.Substring(4);
    }

    /// <summary>What a person's browser opens: approves the code for the user with <paramref name="email"/> (default: the seed user), creating that user when new.</summary>
    private Reply ApproveDevice(string userCode, string email)
    {
        var grant = _store.DeviceGrants.Values.FirstOrDefault(g => string.Equals(g.UserCode, userCode, StringComparison.OrdinalIgnoreCase));
        if (grant is null || grant.Expires <= Store.Now)
            return Reply.Html(404, "This sign-in code is not valid or has expired. Start signing in again from Rhino.");
        var isNew = !_store.Users.Any(u => string.Equals(u.Email, email ?? (string)_store.Seed["user"]["email"], StringComparison.OrdinalIgnoreCase));
        grant.ApprovedBy ??= _store.UserByEmail(email ?? (string)_store.Seed["user"]["email"]);
        return Reply.Html(200, (isNew ? "Your MelvoVo account was created. " : "") +
                               $"Signed in as {grant.ApprovedBy.Email}. Device approved: return to Rhino.");
    }

    private Reply PollDevice(string deviceCode)
    {
        if (deviceCode is null || !_store.DeviceGrants.TryGetValue(deviceCode, out var grant))
            throw new ApiError(404, "DEVICE_CODE_NOT_FOUND", "Unknown device code.");
        var now = Store.Now;
        if (grant.Expires <= now) throw new ApiError(410, "EXPIRED_TOKEN", "The device code expired.");
        var tooSoon = grant.LastPoll is { } last && (now - last).TotalSeconds < grant.Interval - 0.25;
        grant.LastPoll = now;
        if (tooSoon) throw new ApiError(400, "SLOW_DOWN", $"Poll at most every {grant.Interval} s.");
        if (grant.ApprovedBy is null) throw new ApiError(428, "AUTHORIZATION_PENDING", "Waiting for the browser to approve.");

        _store.DeviceGrants.Remove(deviceCode);
        var device = new Device { Id = _store.NextId("dev"), User = grant.ApprovedBy, PluginKind = grant.PluginKind };
        return Reply.Json(200, new
        {
            tokens = IssueTokens(device),
            device_id = device.Id,
            user = UserView(device.User),
            accounts = device.User.Accounts.Select(a => a.View()),
            newly_joined_teams = Array.Empty<object>(),
        });
    }

    private Reply RefreshToken(JsonObject body)
    {
        var token = (string)body["refresh_token"];
        if (token is null || !_store.RefreshTokens.TryGetValue(token, out var device))
            throw new ApiError(401, "TOKEN_INVALID", "Unknown or already rotated refresh token.");
        _store.RefreshTokens.Remove(token);
        return Reply.Json(200, IssueTokens(device));
    }

    /// <summary>A new id token and a new refresh token (the only one that works from now on) for <paramref name="device"/>.</summary>
    private object IssueTokens(Device device)
    {
        var idToken = Store.Secret("idt");
        var refreshToken = Store.Secret("rt");
        var expires = Store.Now.AddSeconds((int)_store.Seed["id_token_seconds"]);
        _store.IdTokens[idToken] = (device, expires);
        _store.RefreshTokens[refreshToken] = device;
        return new { id_token = idToken, refresh_token = refreshToken, expires_at = new DateTimeOffset(expires).ToUnixTimeSeconds() };
    }

    /// <summary>Who calls, from the bearer id token, and which of their accounts it bills (X-Account-Id).</summary>
    private (Device Device, Account Account) Caller(HttpListenerRequest request)
    {
        var auth = request.Headers["Authorization"] ?? string.Empty;
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
        if (token is null || !_store.IdTokens.TryGetValue(token, out var grant) || grant.Expires <= Store.Now)
            throw new ApiError(401, "TOKEN_INVALID", "Missing, unknown or expired id token.");
        var accountId = request.Headers["X-Account-Id"];
        if (string.IsNullOrWhiteSpace(accountId)) accountId = "personal";
        var account = grant.Device.User.Accounts.FirstOrDefault(a => a.Id == accountId)
                      ?? throw new ApiError(403, "ACCOUNT_NOT_FOUND", $"You are not a member of '{accountId}'.");
        return (grant.Device, account);
    }

    private object UserView(User user)
    {
        var seed = _store.Seed["user"];
        return new
        {
            uid = user.Uid, email = user.Email, email_verified = true, is_admin = false, plan = (string)seed["plan"],
            created = Store.Iso(user.Created), trial = false, top_up = seed["top_up"],
        };
    }

    private Reply Me((Device Device, Account Account) caller) => Reply.Json(200, new
    {
        user = UserView(caller.Device.User),
        accounts = caller.Device.User.Accounts.Select(a => a.View()),
        newly_joined_teams = Array.Empty<object>(),
    });

    // ---- catalogue

    private object Summary(Tool tool) => new
    {
        id = tool.Id, name = (string)tool.Seed["name"], description = (string)tool.Seed["description"], avatar_url = (string)null,
        average_gen_in_seconds = tool.EstimatedSeconds, pricing_type = (string)tool.Seed["pricing_type"],
        tokens_per_result = tool.TokensPerResult, tool_tags = tool.TagIds.Select(Tag),
    };

    private JsonNode Tag(string id) => ((JsonArray)_store.Seed["tool_tags"]).First(t => (string)t["id"] == id);

    private Reply ToolDetail(string id)
    {
        var tool = _store.FindTool(id);
        return Reply.Json(200, new
        {
            id = tool.Id, name = (string)tool.Seed["name"], description = (string)tool.Seed["description"],
            fields = tool.Fields, num_results = tool.Seed["num_results"], tool_fields_hash = tool.Hash,
        });
    }

    private Reply Kits() => Reply.Json(200, new
    {
        data = ((JsonArray)_store.Seed["kits"]).Select(kit => new
        {
            id = (string)kit["id"], label = (string)kit["label"], icon = (string)kit["icon"], description = (string)kit["description"],
            kit_tags = kit["kit_tags"], default_tool_id = (string)kit["default_tool_id"],
            tools = ((JsonArray)kit["tools"]).Select(entry => new
            {
                tool = Summary(_store.FindTool((string)entry["tool_id"])), kit_tags = entry["kit_tags"], labels = entry["labels"],
            }),
        }),
    });

    private Reply TagList()
        => Reply.Json(200, new { data = _store.Seed["tool_tags"], next_cursor = (string)null, has_more = false });

    /// <summary>One cursor page: <c>cursor</c> is the id of the last item of the page before.</summary>
    private static Reply Page<T>(IList<T> items, Func<T, string> id, NameValueCollection q, Func<T, object> view)
    {
        var limit = int.TryParse(q["limit"], out var l) && l > 0 ? Math.Min(l, 100) : 20;
        var start = 0;
        if (!string.IsNullOrEmpty(q["cursor"]))
        {
            start = items.Select(id).ToList().IndexOf(q["cursor"]) + 1;
            if (start == 0) throw new ApiError(400, "INVALID_CURSOR", "Unknown cursor.");
        }
        var page = items.Skip(start).Take(limit).ToList();
        var more = start + page.Count < items.Count;
        return Reply.Json(200, new { data = page.Select(view), next_cursor = more ? id(page[page.Count - 1]) : null, has_more = more });
    }

    // ---- billing and runs

    private static void CheckHash(Tool tool, JsonObject body)
    {
        if ((string)body["tool_fields_hash"] != tool.Hash)
            throw new ApiError(409, "TOOL_SCHEMA_STALE", "The tool's fields changed; read the tool again.");
    }

    private static int NumResults(JsonObject body) => Math.Max(1, (int?)body["num_results"] ?? 1);

    private Reply PreviewCost((Device, Account Account) caller, string id, JsonObject body)
    {
        var tool = _store.FindTool(id);
        CheckHash(tool, body);
        var total = tool.TokensPerResult * NumResults(body);
        var left = caller.Account.Balance(Store.Now);
        return Reply.Json(200, new
        {
            can_run = left >= total,
            blocking_reason = left >= total ? null : new
            {
                code = "INSUFFICIENT_BALANCE",
                message = $"This run needs {total} tokens and {left} are left today.",
            },
            tokens_per_result = tool.TokensPerResult, total_tokens = total, free_tokens_per_result = 0,
            estimated_seconds = tool.EstimatedSeconds,
        });
    }

    private Reply Generate((Device Device, Account Account) caller, string id, HttpListenerRequest request, byte[] body)
    {
        var key = request.Headers["Idempotency-Key"];
        var replayKey = caller.Device.User.Uid + "|" + caller.Account.Id + "|" + key;
        if (!string.IsNullOrEmpty(key) && _store.IdempotencyKeys.TryGetValue(replayKey, out var earlier)) return Accepted(earlier);

        var tool = _store.FindTool(id);
        if (!caller.Account.Allows(caller.Device.PluginKind))
            throw new ApiError(403, "PLUGIN_NOT_ALLOWED", $"{caller.Account.Label} does not allow the {caller.Device.PluginKind} plug-in.");
        var parts = Media.ParseMultipart(body, request.ContentType);
        var run = ReadJson(parts.FirstOrDefault(p => p.Name == "request")?.Data
                           ?? throw new ApiError(422, "MISSING_REQUEST", "The 'request' part is missing."));
        CheckHash(tool, run);
        var inputs = run["inputs"] as JsonObject ?? new JsonObject();
        foreach (var field in tool.Leaves.Where(f => (bool?)f["required"] == true))
        {
            if (IsEmpty(inputs[(string)field["fieldKey"]]))
                throw new ApiError(422, "MISSING_REQUIRED_FIELD", $"Missing required field: {(string)field["label"]} ({(string)field["fieldKey"]}).");
        }
        var files = parts.Where(p => p.Name == "files").ToList();
        var imageField = tool.Leaves.FirstOrDefault(f => (string)f["type"] is "IMG" or "IMGS");
        System.Drawing.Bitmap source = null;
        string unreadable = null; // an image input that cannot be decoded is taken, then fails the run (charge refunded)
        try { source = imageField is null ? null : InputImage(inputs[(string)imageField["fieldKey"]], files, caller.Account); }
        catch (ApiError e) when (e.Code == "INVALID_INPUT") { unreadable = e.Message; }

        var count = NumResults(run);
        var total = tool.TokensPerResult * count;
        var left = caller.Account.Balance(Store.Now);
        if (left < total)
        {
            source?.Dispose();
            throw new ApiError(402, "INSUFFICIENT_BALANCE", $"This run needs {total} tokens and {left} are left today.");
        }
        caller.Account.Charge(total, Store.Now);

        var job = new Job { Id = _store.NextId("req"), Account = caller.Account, Created = Store.Now, Charged = total };
        _store.Jobs[job.Id] = job;
        if (!string.IsNullOrEmpty(key)) _store.IdempotencyKeys[replayKey] = job;
        Task.Delay(TimeSpan.FromSeconds((double)_store.Seed["run_seconds"]))
            .ContinueWith(_ => { lock (_gate) Finish(job, tool, inputs, source, count, unreadable); });
        return Accepted(job);
    }

    private Reply Accepted(Job job) => Reply.Json(202, new
    {
        request_id = job.Id, status = "queued", retry_after_seconds = 1, created = Store.Iso(job.Created),
        estimated_seconds = (int)Math.Ceiling((double)_store.Seed["run_seconds"]),
    });

    private static bool IsEmpty(JsonNode value) => value switch
    {
        null => true,
        JsonArray list => list.Count == 0,
        JsonObject obj => obj.ContainsKey("value") && IsEmpty(obj["value"]),
        JsonValue v => v.TryGetValue<string>(out var text) && string.IsNullOrWhiteSpace(text),
        _ => false,
    };

    /// <summary>The image an IMG/IMGS input refers to (the first of a list): a multipart part, a library item or an upload.</summary>
    private System.Drawing.Bitmap InputImage(JsonNode value, List<Part> files, Account account)
    {
        if (value is JsonArray list) value = list.FirstOrDefault();
        if (value is null) return null;
        var refId = (string)value["id"];
        var bytes = (string)value["kind"] switch
        {
            "MULTIPART" => (int?)value["file_index"] is int i && i >= 0 && i < files.Count ? files[i].Data : null,
            "LIBRARY_REF" => account.Library.FirstOrDefault(e => e.Id == refId) is { } entry ? _store.Files[entry.FileId].Bytes : null,
            "UPLOAD_REF" => account.Uploads.FirstOrDefault(u => u.Id == refId) is { } upload ? _store.Files[upload.FileId].Bytes : null,
            _ => null,
        };
        if (bytes is null) throw new ApiError(422, "INPUT_NOT_FOUND", "An image input refers to nothing this account has.");
        return Media.Decode(bytes) ?? throw new ApiError(422, "INVALID_INPUT", "An image input is not an image.");
    }

    /// <summary>Computes the outputs: the input scaled to the requested size (or a plain picture), or a box model following the input's shape.</summary>
    private void Finish(Job job, Tool tool, JsonObject inputs, System.Drawing.Bitmap source, int count, string unreadable = null)
    {
        try
        {
            if (unreadable != null) throw new InvalidOperationException(unreadable);
            var seed = inputs.ToJsonString().GetHashCode();
            for (var i = 0; i < count; i++)
            {
                if (tool.Output == "ASSET_3D")
                {
                    var obj = Media.BoxObj(source is null ? 1 : (double)source.Width / source.Height);
                    var model = _store.PutFile(() => obj, "model/obj", ".obj");
                    using var preview = source is null ? Media.Plain(Media.ThumbEdge, Media.ThumbEdge, seed + i) : Media.Thumb(source);
                    var png = Media.Png(preview);
                    var previewUrl = _store.PutFile(() => png, "image/png", ".png").Url;
                    var entry = new LibraryEntry
                    {
                        Id = _store.NextId("gen"), RunId = job.Id, Type = "ASSET_3D", FileId = model.Id, Url = model.Url,
                        ThumbUrl = previewUrl, MimeType = "model/obj", ToolId = tool.Id, Created = Store.Now,
                    };
                    Store.Insert(job.Account, entry);
                    job.Outputs.Add(new
                    {
                        type = "ASSET_3D", url = model.Url, preview_url = previewUrl, mime_type = "model/obj",
                        size_bytes = obj.LongLength,
                    });
                    continue;
                }

                var (width, height) = OutputSize(tool, inputs, source);
                var variant = seed + i;
                var item = _store.AddImage(job.Account, width, height,
                    (w, h) => source is null ? Media.Plain(w, h, variant) : Media.Cover(source, w, h), true, tool.Id, job.Id, Store.Now);
                job.Outputs.Add(new
                {
                    type = "IMG", url = item.Url, preview_url = item.ThumbUrl, mime_type = "image/png", width, height,
                    size_bytes = _store.Files[item.FileId].Bytes.LongLength,
                });
            }
            job.Status = "succeeded";
        }
        catch (Exception e)
        {
            job.Status = "failed";
            job.Error = new { code = "GENERATION_FAILED", message = e.Message, retryable = true };
            job.Account.Charge(-job.Charged, Store.Now);
        }
        finally
        {
            source?.Dispose();
        }
    }

    /// <summary>The WIDTH_HEIGHT input ({width,height} or an option's value), else the input's size times any upscale factor, else 1024 square.</summary>
    private static (int, int) OutputSize(Tool tool, JsonObject inputs, System.Drawing.Image source)
    {
        var sizeField = tool.Leaves.FirstOrDefault(f => (string)f["type"] == "WIDTH_HEIGHT");
        var value = sizeField is null ? null : inputs[(string)sizeField["fieldKey"]];
        if (value is JsonValue v && v.TryGetValue<string>(out var optionValue))
            value = ((JsonArray)sizeField["display"]?["select"]?["options"])?.FirstOrDefault(o => (string)o["value"] == optionValue);
        if (value is JsonObject size && (int?)size["width"] is > 0 and int w && (int?)size["height"] is > 0 and int h) return (w, h);

        var factorField = tool.Leaves.FirstOrDefault(f => (string)f["type"] == "UPSCALE_FACTOR_SLIDER");
        var factor = factorField is null ? 1 : Math.Max(1, (double?)inputs[(string)factorField["fieldKey"]] ?? (double?)factorField["defaultValue"] ?? 1);
        if (source is null) return (1024, 1024);
        var scale = Math.Min(factor, 4096.0 / Math.Max(source.Width, source.Height)); // keep outputs within 4K
        return ((int)Math.Round(source.Width * scale), (int)Math.Round(source.Height * scale));
    }

    private Reply Generation((Device, Account Account) caller, string id)
    {
        if (!_store.Jobs.TryGetValue(id, out var job) || job.Account != caller.Account)
            throw new ApiError(404, "GENERATION_NOT_FOUND", $"No run '{id}' on this account.");
        var done = job.Status != "running";
        return Reply.Json(200, new
        {
            request_id = job.Id, status = job.Status, retry_after_seconds = done ? (int?)null : 1, error = job.Error,
            tokens_charged = job.Status == "succeeded" ? job.Charged : (long?)null, outputs = job.Outputs,
        });
    }

    // ---- library, uploads, files

    private Reply Library((Device, Account Account) caller, NameValueCollection q)
    {
        IEnumerable<LibraryEntry> items = caller.Account.Library;
        if (q["tool_id"] is { } toolId) items = items.Where(e => e.ToolId == toolId);
        if (q["aspect_ratio"] is { } aspect) items = items.Where(e => AspectOf(e) == aspect);
        if (q["resolution"] is { } resolution) items = items.Where(e => ResolutionOf(e) == resolution);
        if (q["model_family_tool_tag_id"] is { } family) items = items.Where(e => HasTag(e, family));
        if (q["media_tool_tag_id"] is { } media) items = items.Where(e => HasTag(e, media));
        if (q["favorited"] == "true") items = items.Where(e => e.Favorited);
        if (q["start_utc"] is { } startText)
        {
            if (!DateTime.TryParse(startText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start))
                throw new ApiError(400, "INVALID_START_UTC", "start_utc is not a date.");
            items = items.Where(e => e.Created >= start);
        }
        return Page(items.ToList(), e => e.Id, q, e => e.View());
    }

    private static string AspectOf(LibraryEntry e)
    {
        if (e.Width is not > 0 || e.Height is not > 0) return null;
        var ratio = (double)e.Width.Value / e.Height.Value;
        return Aspects.FirstOrDefault(a => Math.Abs(a.Ratio - ratio) / a.Ratio < 0.02).Name ?? "OTHER";
    }

    private static string ResolutionOf(LibraryEntry e)
    {
        var edge = Math.Max(e.Width ?? 0, e.Height ?? 0);
        return edge == 0 ? null : edge <= 1536 ? "1K" : edge <= 3072 ? "2K" : "4K+";
    }

    private bool HasTag(LibraryEntry e, string tagId) => _store.Tools.FirstOrDefault(t => t.Id == e.ToolId)?.TagIds.Contains(tagId) == true;

    private Reply CreateUpload((Device, Account Account) caller, HttpListenerRequest request, byte[] body)
    {
        var part = Media.ParseMultipart(body, request.ContentType).FirstOrDefault(p => p.Name == "file")
                   ?? throw new ApiError(422, "MISSING_FILE", "The 'file' part is missing.");
        using var image = Media.Decode(part.Data);
        var mime = string.IsNullOrWhiteSpace(part.ContentType) ? "application/octet-stream" : part.ContentType;
        var file = _store.PutFile(() => part.Data, mime, Path.GetExtension(part.FileName ?? string.Empty));
        string thumbUrl = null;
        if (image != null)
        {
            using var thumb = Media.Thumb(image);
            var png = Media.Png(thumb);
            thumbUrl = _store.PutFile(() => png, "image/png", ".png").Url;
        }
        var upload = new UploadEntry
        {
            Id = _store.NextId("upl"), Name = part.FileName ?? "upload", FileId = file.Id, MimeType = mime, SizeBytes = part.Data.LongLength,
            Width = image?.Width, Height = image?.Height, Url = file.Url, ThumbUrl = thumbUrl ?? file.Url, Created = Store.Now,
        };
        caller.Account.Uploads.Insert(0, upload);
        return Reply.Json(200, upload.View());
    }

    private Reply GetFile(string id)
    {
        if (!_store.Files.TryGetValue(id, out var file)) throw new ApiError(404, "FILE_NOT_FOUND", "No such file.");
        return new Reply(200, file.Bytes, file.MimeType);
    }

    private static JsonObject ReadJson(byte[] body)
    {
        try
        {
            return JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject ?? throw new ApiError(400, "INVALID_JSON", "Expected a JSON object.");
        }
        catch (JsonException)
        {
            throw new ApiError(400, "INVALID_JSON", "The body is not JSON.");
        }
    }

    private sealed class Reply
    {
        public Reply(int status, byte[] bytes, string contentType)
        {
            Status = status;
            Bytes = bytes;
            ContentType = contentType;
        }

        public int Status { get; }
        public byte[] Bytes { get; }
        public string ContentType { get; }

        public static Reply Json(int status, object body)
            => new(status, JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions), "application/json; charset=utf-8");

        public static Reply Html(int status, string message)
            => new(status, Encoding.UTF8.GetBytes("<!doctype html><title>MelvoVo</title><p>" + WebUtility.HtmlEncode(message) + "</p>"),
                "text/html; charset=utf-8");
    }
}
