/*
 * Models an account's permission settings as they arrive in JSON, plus a resolved permission set
 * that answers two questions. The first is whether a tool is blocked, by its id or by any tag
 * mapped to true. The second is which token-cost cap applies to a tool, where the smallest
 * positive per-tag max wins over the workspace-wide Max. Denied is the ready-made instance with
 * every flag off and no limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using MelvoVo.PluginCore.Api;

namespace MelvoVo.PluginCore.Auth
{
    public sealed class TokenLimitSettings
    {
        [JsonPropertyName("max")]
        public int Max { get; set; }

        [JsonPropertyName("apply_to_total_run")]
        public bool ApplyToTotalRun { get; set; }

        /// <summary>Media-tool catalog tag id -> max cost estimate while a tool carries that tag.</summary>
        [JsonPropertyName("media_tool_tag_maxes")]
        public Dictionary<string, int>? MediaToolTagMaxes { get; set; }
    }

    public sealed class TokenCooldownSettings
    {
        [JsonPropertyName("tokens")]
        public int Tokens { get; set; }

        [JsonPropertyName("time_bucket")]
        public string TimeBucket { get; set; } = string.Empty;
    }

    public sealed class NumResultsLimitSettings
    {
        [JsonPropertyName("max")]
        public int Max { get; set; }
    }

    public sealed class RestrictNodeDefTagsSettings
    {
        /// <summary>
        /// The JSON name is tool_ids, though the property is named NodeDefIds.
        /// </summary>
        [JsonPropertyName("tool_ids")]
        public List<string>? NodeDefIds { get; set; }

        [JsonPropertyName("tool_tags")]
        public Dictionary<string, bool>? ToolTags { get; set; }
    }

    public sealed class PermissionSettings
    {
        [JsonPropertyName("token_limit_settings")]
        public TokenLimitSettings? TokenLimitSettings { get; set; }

        [JsonPropertyName("token_cooldown_settings")]
        public TokenCooldownSettings? TokenCooldownSettings { get; set; }

        [JsonPropertyName("num_results_limit_settings")]
        public NumResultsLimitSettings? NumResultsLimitSettings { get; set; }

        [JsonPropertyName("restrict_tools_settings")]
        public RestrictNodeDefTagsSettings? RestrictNodeDefTagsSettings { get; set; }
    }

    public sealed class ResolvedPluginPermissions
    {
        public bool Ready { get; init; }
        public bool PluginEnabled { get; init; }
        public bool CanGenerate { get; init; }
        public bool CanBatch { get; init; }
        public bool CanViewBalance { get; init; }
        public int? NumResultsLimit { get; init; }
        public TokenLimitSettings? TokenLimit { get; init; }
        public TokenCooldownSettings? TokenCooldown { get; init; }
        /// <summary>
        /// Empty defaults let IsToolBlocked run on any instance without null checks.
        /// </summary>
        public IReadOnlyList<string> BlockedNodeDefIds { get; init; } = Array.Empty<string>();
        public IReadOnlyDictionary<string, bool> BlockedTags { get; init; } = new Dictionary<string, bool>();

        /// <summary>
        /// Ready is false here as well, so this instance is distinguishable from a resolved set
        /// that happens to grant nothing.
        /// </summary>
        public static readonly ResolvedPluginPermissions Denied = new ResolvedPluginPermissions
        {
            Ready = false,
            PluginEnabled = false,
            CanGenerate = false,
            CanBatch = false,
            CanViewBalance = false,
            NumResultsLimit = null,
            TokenLimit = null,
            TokenCooldown = null,
            BlockedNodeDefIds = Array.Empty<string>(),
            BlockedTags = new Dictionary<string, bool>(),
        };

        public bool IsToolBlocked(string? id, IEnumerable<ToolTag>? toolTags)
            => IsToolBlocked(id, toolTags?.Select(t => t?.Id).Where(i => i != null)!);

        public bool IsToolBlocked(string? id, IEnumerable<string?>? tags)
        {
            // The id check uses default string equality, so it is case-sensitive and exact.
            if (!string.IsNullOrEmpty(id) && BlockedNodeDefIds.Contains(id))
                return true;
            if (tags == null) return false;
            foreach (var t in tags)
            {
                // Only a tag mapped to true blocks; a tag mapped to false, or one absent from the
                // map, does not.
                if (t != null && BlockedTags.TryGetValue(t, out var blocked) && blocked)
                    return true;
            }
            return false;
        }

        /// <summary>Catalog media-tool tags first; then the workspace limit's <c>Max</c>; otherwise
        /// <c>null</c> (no max for this tool).</summary>
        public int? TokenLimitMaxFor(IEnumerable<ToolTag>? toolTags)
            => TokenLimitMaxFor(toolTags?.Select(t => t?.Id).Where(i => i != null)!);

        /// <summary>
        /// <see cref="TokenLimitSettings.MediaToolTagMaxes"/> keys are catalog tag <c>id</c>s; the smallest
        /// positive max among the given tags wins.
        /// </summary>
        public int? TokenLimitMaxFor(IEnumerable<string?>? tagIds)
        {
            // Without token-limit settings there is no cap at all, even for tags that would match.
            if (TokenLimit == null) return null;

            int? fromCatalog = null;
            var byTagId = TokenLimit.MediaToolTagMaxes;
            if (byTagId != null && tagIds != null)
            {
                foreach (var id in tagIds)
                {
                    if (id == null) continue;
                    // Tags absent from the map, or with a zero or negative max, are ignored.
                    if (!byTagId.TryGetValue(id, out var m) || m <= 0) continue;
                    // The smallest positive match wins. For example, tags a→500, b→200 and c→0
                    // with Max 1000 give 200.
                    if (fromCatalog is { } cur)
                    {
                        if (m < cur) fromCatalog = m;
                    }
                    else
                    {
                        fromCatalog = m;
                    }
                }
            }

            if (fromCatalog is { } resolved) return resolved;
            // With no tag match the workspace Max applies: tag c alone gives 1000 in the example
            // above. With Max 0 as well, the result is null.
            if (TokenLimit.Max > 0) return TokenLimit.Max;
            return null;
        }
    }
}
