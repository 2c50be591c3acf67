using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoVo.PluginCore.Api
{
    /// <summary>The group tool-tag types (<c>MODEL_FAMILY</c>, <c>MEDIA</c>) and their display.</summary>
    public static class ToolTagTypes
    {
        public const string ModelFamily = "MODEL_FAMILY";
        public const string Media = "MEDIA";

        /// <summary>Text a picker shows for a tag: its label, else its id.</summary>
        public static string DisplayName(ToolTag tag)
        {
            if (tag == null) return string.Empty;
            // A label is trimmed. The id fallback is returned untrimmed, and a null id gives "".
            return string.IsNullOrWhiteSpace(tag.Label) ? tag.Id ?? string.Empty : tag.Label!.Trim();
        }

        /// <summary>Tags keyed by their type, each list in display order; untyped tags are left out.</summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<ToolTag>> GroupByType(IEnumerable<ToolTag> tags)
        {
            // Tags missing a type or an id are dropped. Keys are trimmed and uppercased, so "
            // media" and "MEDIA" share a group; the dictionary also ignores case.
            return (tags ?? Enumerable.Empty<ToolTag>())
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Type) && !string.IsNullOrWhiteSpace(t.Id))
                .GroupBy(t => t.Type!.Trim().ToUpperInvariant())
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<ToolTag>)g.OrderBy(DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }
    }
}
