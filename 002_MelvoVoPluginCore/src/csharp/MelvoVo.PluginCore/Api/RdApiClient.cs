using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelvoVo.PluginCore.Auth;

namespace MelvoVo.PluginCore.Api;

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
        Code = code ?? string.Empty;
        Retryable = retryable;
        RawBody = rawBody;
        RetryAfterSeconds = retryAfterSeconds;
    }

    public bool IsAuthFailure => StatusCode == HttpStatusCode.Unauthorized || Code == "TOKEN_REVOKED" || Code == "TOKEN_INVALID" || Code == "TOKEN_EXPIRED";
    public bool IsPluginNotAllowed => Code == "PLUGIN_NOT_ALLOWED";
    public bool IsDomainLocked => Code == "DOMAIN_LOCKED";

    /// <summary>The tool's field schema changed since it was last read.</summary>
    public bool IsSchemaStale => Code == "TOOL_SCHEMA_STALE";

    /// <summary>Parse the plugin-api-v1 error envelope; falls back to a synthesized code by status.</summary>
    public static ApiException FromResponse(HttpStatusCode statusCode, string body)
    {
        var code = "HTTP_" + (int)statusCode;
        var message = $"HTTP {(int)statusCode}";
        var retryable = false;
        int? retryAfter = null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                if (err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString() ?? code;
                if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString() ?? message;
                if (err.TryGetProperty("retryable", out var r) && (r.ValueKind == JsonValueKind.True || r.ValueKind == JsonValueKind.False))
                    retryable = r.GetBoolean();
                if (err.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object &&
                    d.TryGetProperty("retry_after_seconds", out var ra))
                {
                    if (ra.ValueKind == JsonValueKind.Number && ra.TryGetInt32(out var n)) retryAfter = n;
                    else if (ra.ValueKind == JsonValueKind.String && int.TryParse(ra.GetString(), out var n2)) retryAfter = n2;
                }
            }
        }
        catch (JsonException) { /* non-JSON body; keep synthesized error */ }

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
            if (Expired) return null;
            if (Kind == MediaKind.Image) return Url;
            if (!string.IsNullOrWhiteSpace(PreviewUrl)) return PreviewUrl;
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
