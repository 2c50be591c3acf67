using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MelvoVo.PluginCore.Auth;
using MelvoVo.PluginCore.Compatibility;
using MelvoVo.PluginCore.Helpers;

namespace MelvoVo.PluginCore.Api;

/// <summary>
/// The plugin API (plugin-api-v1) for one <see cref="RdSession"/>: its base URL and bearer id token,
/// the selected account (or a job's own) on every call, and the host's surface tag.
/// </summary>
public sealed class RdApiClient
{
    /// <summary>
    /// One HttpClient shared by every RdApiClient in the process. It has no default headers because
    /// the token and account differ per request.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Default page size for GetAllToolsAsync.
    /// </summary>
    private const int ToolPageSize = 100;

    private readonly RdSession _session;

    /// <summary>Client over the process-wide session.</summary>
    public RdApiClient() : this(RdSession.Instance) { }

    public RdApiClient(RdSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public Task<MeResponse> GetMeAsync(CancellationToken ct = default)
        => SendAsync<MeResponse>(HttpMethod.Get, "/plugin/me", null, null, ct);

    /// <summary>Every tool the account may list, following <c>next_cursor</c> to the last page.</summary>
    public async Task<IReadOnlyList<ToolSummary>> GetAllToolsAsync(int pageSize = ToolPageSize, CancellationToken ct = default)
    {
        var tools = new List<ToolSummary>();
        string cursor = null;
        // The first pass sends no cursor. The loop ends when has_more is false or next_cursor is
        // blank, even if the other says to continue.
        do
        {
            var page = await SendAsync<CursorPage<ToolSummary>>(HttpMethod.Get,
                "/plugin/tools" + Query(Page(pageSize, cursor)), null, null, ct).ConfigureAwait(false);
            tools.AddRange(page.Data);
            cursor = page.HasMore ? page.NextCursor : null;
        }
        while (!string.IsNullOrWhiteSpace(cursor));
        return tools;
    }

    public Task<ToolDetail> GetToolAsync(string toolId, CancellationToken ct = default)
        => SendAsync<ToolDetail>(HttpMethod.Get, "/plugin/tools/" + Uri.EscapeDataString(toolId), null, null, ct);

    /// <summary>
    /// This path is outside /plugin, unlike the other calls, but it still gets the same bearer,
    /// account and surface headers.
    /// </summary>
    public async Task<IReadOnlyList<Kit>> GetKitsAsync(CancellationToken ct = default)
        => (await SendAsync<KitListResponse>(HttpMethod.Get, "/tools", null, null, ct).ConfigureAwait(false)).Data;

    /// <summary>
    /// Reads the first page only: no cursor is sent and has_more is not followed.
    /// </summary>
    public async Task<IReadOnlyList<ToolTag>> GetToolTagsAsync(CancellationToken ct = default)
        => (await SendAsync<CursorPage<ToolTag>>(HttpMethod.Get, "/plugin/tool-tags", null, null, ct).ConfigureAwait(false)).Data;

    /// <summary>
    /// Same body builder as GenerateAsync, minus attribution, so the preview prices exactly the
    /// inputs a run would submit.
    /// </summary>
    public Task<PreviewCost> PreviewCostAsync(string toolId, string toolFieldsHash, IDictionary<string, object?> inputs, int numResults, CancellationToken ct = default)
        => SendAsync<PreviewCost>(HttpMethod.Post, "/plugin/tools/" + Uri.EscapeDataString(toolId) + "/preview-cost",
            JsonContent(RunBody(toolFieldsHash, inputs, numResults)), null, ct);

    /// <summary>Submit a run: the request as JSON plus one file part per <paramref name="files"/> entry,
    /// which <see cref="InputRef.Multipart"/> refers to by index.</summary>
    public Task<GenerateAccepted> GenerateAsync(string toolId, string toolFieldsHash, IDictionary<string, object?> inputs, int numResults,
        IReadOnlyList<GenerateFile> files, string idempotencyKey, CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        var body = RunBody(toolFieldsHash, inputs, numResults);
        // Attribution goes only on generate, never on preview-cost.
        body["attribution"] = _session.HostIdentity.GenerateAttribution;
        // The JSON request is the first part, named "request". File parts follow in list order,
        // which is what InputRef.Multipart indexes refer to.
        form.Add(JsonContent(body), "request");
        // A null list sends the request part alone.
        foreach (var file in files ?? Array.Empty<GenerateFile>())
        {
            var part = new ByteArrayContent(file.Bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
            form.Add(part, "files", file.FileName);
        }
        // The same idempotency key on a resubmit marks it as the same run.
        return SendAsync<GenerateAccepted>(HttpMethod.Post, "/plugin/tools/" + Uri.EscapeDataString(toolId) + "/generate", form,
            req => req.Headers.Add("Idempotency-Key", idempotencyKey), ct);
    }

    /// <summary>Run status, asked on behalf of <paramref name="accountId"/> (the job's account) when given.</summary>
    public Task<GenerationStatus> GetGenerationAsync(string requestId, CancellationToken ct = default, string accountId = null)
        => SendAsync<GenerationStatus>(HttpMethod.Get, "/plugin/generations/" + Uri.EscapeDataString(requestId), null,
            null, ct, accountId);

    public Task<CursorPage<LibraryItem>> GetLibraryAsync(int limit, string cursor, LibraryFilters filters = null, CancellationToken ct = default)
    {
        var query = Page(limit, cursor);
        // Filter pairs are appended after limit and cursor.
        if (filters != null) query.AddRange(filters.ToQuery());
        return SendAsync<CursorPage<LibraryItem>>(HttpMethod.Get, "/plugin/library" + Query(query), null, null, ct);
    }

    public Task<CursorPage<UploadItem>> GetUploadsAsync(int limit, string cursor, CancellationToken ct = default)
        => SendAsync<CursorPage<UploadItem>>(HttpMethod.Get, "/plugin/uploads" + Query(Page(limit, cursor)), null, null, ct);

    public Task<UploadItem> CreateUploadAsync(byte[] bytes, string fileName, string mimeType, CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        form.Add(part, "file", fileName);
        return SendAsync<UploadItem>(HttpMethod.Post, "/plugin/uploads", form, null, ct);
    }

    /// <summary>The bytes behind a signed output or thumbnail URL (no bearer: the URL carries its own grant).</summary>
    public async Task<byte[]> DownloadAsync(string url, CancellationToken ct = default)
    {
        // Uses the shared client directly, so no bearer or account headers go to the signed URL.
        using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw ApiException.FromResponse(resp.StatusCode, await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false));
        // WaitAsync lets ct abandon the wait; the read itself is not cancelled by it.
        return await resp.Content.ReadAsByteArrayAsync().WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent content, Action<HttpRequestMessage> configure,
        CancellationToken ct, string accountId = null)
    {
        // The id token is fetched on every call before the request is built.
        var idToken = await _session.GetIdTokenAsync(ct).ConfigureAwait(false);
        // Every path starts with '/', so BaseUrl is joined by plain concatenation.
        using var req = new HttpRequestMessage(method, _session.BaseUrl + path) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        req.Headers.Add("X-Account-Id", string.IsNullOrWhiteSpace(accountId) ? _session.SelectedAccountId : accountId);
        req.Headers.Add("X-Surface", _session.HostIdentity.SurfaceTag);
        // Runs after the standard headers, so it can add per-call headers such as Idempotency-Key.
        configure?.Invoke(req);

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so a failure can carry the error envelope into
        // ApiException.
        var body = await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw ApiException.FromResponse(resp.StatusCode, body);
        // Uses the same JsonSettings.Api as request serialization, so property naming matches both
        // ways.
        return JsonSerializer.Deserialize<T>(body, JsonSettings.Api);
    }

    /// <summary>
    /// Builds a new dictionary on every call, so GenerateAsync can add attribution without touching
    /// other bodies. Null inputs still serialize as an empty object.
    /// </summary>
    private static Dictionary<string, object> RunBody(string toolFieldsHash, IDictionary<string, object?> inputs, int numResults)
        => new()
        {
            ["tool_fields_hash"] = toolFieldsHash,
            ["inputs"] = inputs ?? new Dictionary<string, object?>(),
            ["num_results"] = numResults,
        };

    private static StringContent JsonContent(object body)
        => new(JsonSerializer.Serialize(body, JsonSettings.Api), Encoding.UTF8, "application/json");

    private static List<KeyValuePair<string, string>> Page(int limit, string cursor)
    {
        // Invariant culture keeps the limit as plain digits (100 -> "100") whatever the UI
        // culture.
        var query = new List<KeyValuePair<string, string>> { new("limit", limit.ToString(System.Globalization.CultureInfo.InvariantCulture)) };
        // A blank cursor is omitted, which requests the first page.
        if (!string.IsNullOrWhiteSpace(cursor)) query.Add(new KeyValuePair<string, string>("cursor", cursor));
        return query;
    }

    private static string Query(IEnumerable<KeyValuePair<string, string>> query)
    {
        // Keys and values are both escaped, e.g. cursor "a b/c" -> "a%20b%2Fc".
        var pairs = query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)).ToList();
        // An empty list yields no bare "?".
        return pairs.Count == 0 ? string.Empty : "?" + string.Join("&", pairs);
    }
}

/// <summary>An API failure carrying the plugin-api-v1 error object when present.</summary>
public sealed class ApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    /// <summary>Stable error code (uppercase snake), e.g. TOOL_SCHEMA_STALE.</summary>
    public string Code { get; }
    public bool Retryable { get; }
    public string RawBody { get; }
    public int? RetryAfterSeconds { get; }

    public ApiException(HttpStatusCode statusCode, string code, string message, bool retryable, string rawBody, int? retryAfterSeconds = null)
        : base(message)
    {
        StatusCode = statusCode;
        // Code is never null, so the Is* checks compare without null guards.
        Code = code ?? string.Empty;
        Retryable = retryable;
        RawBody = rawBody;
        RetryAfterSeconds = retryAfterSeconds;
    }

    /// <summary>
    /// Any 401 counts, and so do the token codes whatever their status.
    /// </summary>
    public bool IsAuthFailure => StatusCode == HttpStatusCode.Unauthorized || Code == "TOKEN_REVOKED" || Code == "TOKEN_INVALID" || Code == "TOKEN_EXPIRED";
    public bool IsPluginNotAllowed => Code == "PLUGIN_NOT_ALLOWED";
    public bool IsDomainLocked => Code == "DOMAIN_LOCKED";

    /// <summary>The tool's field schema changed since it was last read.</summary>
    public bool IsSchemaStale => Code == "TOOL_SCHEMA_STALE";

    /// <summary>Parse the plugin-api-v1 error envelope; falls back to a synthesized code by status.</summary>
    public static ApiException FromResponse(HttpStatusCode statusCode, string body)
    {
        // Defaults for a body without an error envelope. For example, a 503 yields code
        // "HTTP_503", message "HTTP 503", not retryable, no retry-after.
        var code = "HTTP_" + (int)statusCode;
        var message = $"HTTP {(int)statusCode}";
        var retryable = false;
        int? retryAfter = null;

        try
        {
            // An empty or non-JSON body throws JsonException here, and the defaults stand.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                // Each field replaces its default only when it has the expected JSON type. A
                // mismatched type is ignored rather than thrown.
                if (err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString() ?? code;
                if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString() ?? message;
                if (err.TryGetProperty("retryable", out var r) && (r.ValueKind == JsonValueKind.True || r.ValueKind == JsonValueKind.False))
                    retryable = r.GetBoolean();
                // retry_after_seconds may be a number or a numeric string (30 or "30"). A
                // fractional 2.5 fails TryGetInt32 and leaves it null.
                if (err.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object &&
                    d.TryGetProperty("retry_after_seconds", out var ra))
                {
                    if (ra.ValueKind == JsonValueKind.Number && ra.TryGetInt32(out var n)) retryAfter = n;
                    else if (ra.ValueKind == JsonValueKind.String && int.TryParse(ra.GetString(), out var n2)) retryAfter = n2;
                }
            }
        }
        catch (JsonException) { /* non-JSON body; keep synthesized error */ }

        // RawBody keeps the full body even when the envelope parsed.
        return new ApiException(statusCode, code, message, retryable, body, retryAfter);
    }
}

/// <summary>Cursor-paged list envelope (plugin-api-v1).</summary>
public sealed class CursorPage<T>
{
    [JsonPropertyName("data")]
    public List<T> Data { get; set; } = new();

    [JsonPropertyName("next_cursor")]
    public string NextCursor { get; set; }

    /// <summary>
    /// Defaults to false when absent, which ends the GetAllToolsAsync loop.
    /// </summary>
    [JsonPropertyName("has_more")]
    public bool HasMore { get; set; }
}

/// <summary>A tool row from the plugin tools list.</summary>
public sealed class ToolSummary
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("avatar_url")]
    public string AvatarUrl { get; set; }
    [JsonPropertyName("average_gen_in_seconds")]
    public double? AverageGenInSeconds { get; set; }
    [JsonPropertyName("pricing_type")]
    public string PricingType { get; set; }
    [JsonPropertyName("tokens_per_result")]
    public double? TokensPerResult { get; set; }
    [JsonPropertyName("tool_tags")]
    public List<ToolTag> ToolTags { get; set; } = new();
}

/// <summary>Full tool detail incl. schema envelope, num_results choices and tool_fields_hash.</summary>
public sealed class ToolDetail
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("description")]
    public string Description { get; set; }
    /// <summary>The field envelope (not the raw array); stored opaquely for the field panel.</summary>
    [JsonPropertyName("fields")]
    public JsonElement Fields { get; set; }
    /// <summary>Allowed result-count choices; stored opaquely so the host can honor plugin grant limits.</summary>
    [JsonPropertyName("num_results")]
    public JsonElement NumResults { get; set; }
    /// <summary>
    /// Sent back as tool_fields_hash on preview-cost and generate.
    /// </summary>
    [JsonPropertyName("tool_fields_hash")]
    public string ToolFieldsHash { get; set; } = string.Empty;
}

/// <summary>GET /api/v2/plugin/me response.</summary>
public sealed class MeResponse
{
    [JsonPropertyName("user")]
    public ApiUser User { get; set; } = new();
    [JsonPropertyName("accounts")]
    public List<AccountSnapshot> Accounts { get; set; } = new();

    /// <summary>Teams newly linked at approval; never persisted — see <see cref="JoinedTeam"/>.</summary>
    [JsonPropertyName("newly_joined_teams")]
    public List<JoinedTeam> NewlyJoinedTeams { get; set; } = new();
}

/// <summary>A team linked during THIS /me fetch (transient, never persisted). Lets a
/// teammate who relaunches into an already-approved device grant start in the
/// joined team even though they never saw the approval response.</summary>
public sealed class JoinedTeam
{
    [JsonPropertyName("team_id")]
    public string TeamId { get; set; } = string.Empty;
    [JsonPropertyName("team_name")]
    public string TeamName { get; set; }
}

/// <summary>POST /api/v2/plugin/tools/{id}/generate success body (202).</summary>
public sealed class GenerateAccepted
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("retry_after_seconds")]
    public int? RetryAfterSeconds { get; set; }
    [JsonPropertyName("created")]
    public string Created { get; set; }
    [JsonPropertyName("estimated_seconds")]
    public int? EstimatedSeconds { get; set; }
}

/// <summary>GET /api/v2/plugin/generations/{id} status body.</summary>
public sealed class GenerationStatus
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("retry_after_seconds")]
    public int? RetryAfterSeconds { get; set; }
    /// <summary>Present on some terminal bodies.</summary>
    [JsonPropertyName("error")]
    public GenerationError Error { get; set; }
    [JsonPropertyName("tokens_charged")]
    public long? TokensCharged { get; set; }
    [JsonPropertyName("outputs")]
    public List<GenerationOutput> Outputs { get; set; } = new();

    /// <summary>
    /// Only "succeeded" and "failed", case-insensitive, are terminal. Empty or any other status
    /// counts as still running.
    /// </summary>
    public bool IsTerminal => string.Equals(Status, "succeeded", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(Status, "failed", StringComparison.OrdinalIgnoreCase);
    public bool IsSucceeded => string.Equals(Status, "succeeded", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A terminal output entry, typically outputs[0].</summary>
public sealed class GenerationOutput
{
    /// <summary>Raw <c>type</c> string, e.g. "image" or "video", as sent by the API.</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;
    /// <summary>Parsed media bucket for the raw output type.</summary>
    public MediaKind Kind => MediaKinds.KindFor(Type, MimeType);
    [JsonPropertyName("url")]
    public string Url { get; set; }
    /// <summary>Browser/WebView-native derivative: for an image, a preview image;
    /// for a video, a poster frame.</summary>
    [JsonPropertyName("preview_url")]
    public string PreviewUrl { get; set; }
    [JsonPropertyName("mime_type")]
    public string MimeType { get; set; }
    /// <summary>Filename extension inferred from the MIME type or the signed URL.</summary>
    public string Extension => MediaKinds.ExtensionFor(MimeType, Url);
    [JsonPropertyName("width")]
    public int? Width { get; set; }
    [JsonPropertyName("height")]
    public int? Height { get; set; }
    [JsonPropertyName("duration_seconds")]
    public double? DurationSeconds { get; set; }
    [JsonPropertyName("size_bytes")]
    public long? SizeBytes { get; set; }
    /// <summary>True when this output's signed media has lapsed server-side. Such outputs
    /// must never be presented as completed results — display them as expired, or skip them.</summary>
    [JsonPropertyName("expired")]
    public bool Expired { get; set; }
    /// <summary>True when this output can produce its full-resolution bytes:
    /// not lapsed and a signed URL exists.</summary>
    public bool IsFetchable => !Expired && !string.IsNullOrWhiteSpace(Url);

    /// <summary>True when this output has a preview derivative and has not lapsed.</summary>
    public bool HasPreview => !Expired && !string.IsNullOrWhiteSpace(PreviewUrl);

    /// <summary>The URL a caller may download for PREVIEW display, or null when the
    /// output has no drawable rep. Images use the full-resolution <c>url</c>; everything
    /// else uses the <c>preview_url</c> derivative when present.</summary>
    public string DrawablePreviewUrl
    {
        get
        {
            // Checked first, so a lapsed output never yields a URL, even for an image.
            if (Expired) return null;
            // Images return Url as is, which may be null.
            if (Kind == MediaKind.Image) return Url;
            if (!string.IsNullOrWhiteSpace(PreviewUrl)) return PreviewUrl;
            // A non-image with no preview derivative has nothing drawable.
            return null;
        }
    }
}

/// <summary>Self-describing generation error inside the status body.</summary>
public sealed class GenerationError
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
    [JsonPropertyName("retryable")]
    public bool Retryable { get; set; }
}

/// <summary>POST /api/v2/plugin/tools/{id}/preview-cost response (plugin-api-v1).</summary>
public sealed class PreviewCost
{
    /// <summary>False whenever any blocker is present; the host disables Run on this.</summary>
    [JsonPropertyName("can_run")]
    public bool CanRun { get; set; }

    /// <summary>Null when CanRun is true.</summary>
    [JsonPropertyName("blocking_reason")]
    public BlockingReason BlockingReason { get; set; }

    /// <summary>Per-result charge rounded up; display only.</summary>
    [JsonPropertyName("tokens_per_result")]
    public long TokensPerResult { get; set; }

    /// <summary>Exact submit charge for the whole batch; echoed back verbatim on /generate.</summary>
    [JsonPropertyName("total_tokens")]
    public long TotalTokens { get; set; }

    /// <summary>Reserved.</summary>
    [JsonPropertyName("free_tokens_per_result")]
    public long FreeTokensPerResult { get; set; }

    [JsonPropertyName("estimated_seconds")]
    public int? EstimatedSeconds { get; set; }
}

/// <summary>Structured machine reason inside PreviewCost; the UI maps this to calm copy.</summary>
public sealed class BlockingReason
{
    /// <summary>Machine-readable code, e.g. "insufficient_tokens" (never display raw).</summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    /// <summary>Safe message suitable for tooltip / tiny detail line; not raw error text.</summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
