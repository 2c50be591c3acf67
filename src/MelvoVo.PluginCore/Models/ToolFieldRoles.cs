using System.Collections.Generic;
using System.Linq;

namespace MelvoVo.PluginCore.Models
{
    /// <summary>
    /// Resolves a generic, tool-agnostic form's prompt/size/media roles for one tool's
    /// node definition. Roles are located by their runtime field <c>type</c> discriminator
    /// (<c>type == "PROMPT"</c>/<c>"WIDTH_HEIGHT"</c>/<c>"IMG"</c>/<c>"IMGS"</c>) rather than a
    /// hardcoded <c>fieldKey</c> name, so the role is identified regardless of key name.
    /// </summary>
    public sealed class ToolFieldRoles
    {
        private ToolFieldRoles(string? promptFieldKey, string? sizeFieldKey, string? mediaFieldKey, string? mediaFieldType, IReadOnlyList<string> requiredDynamicFieldKeys)
        {
            PromptFieldKey = promptFieldKey;
            SizeFieldKey = sizeFieldKey;
            MediaFieldKey = mediaFieldKey;
            MediaFieldType = mediaFieldType;
            RequiredDynamicFieldKeys = requiredDynamicFieldKeys;
        }

        /// <summary><c>fieldKey</c> of the tool's first <c>type == "PROMPT"</c> field, or null if none.</summary>
        public string? PromptFieldKey { get; }

        /// <summary><c>fieldKey</c> of the tool's first <c>type == "WIDTH_HEIGHT"</c> field, or null if none.</summary>
        public string? SizeFieldKey { get; }

        /// <summary><c>fieldKey</c> of the tool's first <c>type == "IMG"</c>/<c>"IMGS"</c> field, or null if none.</summary>
        public string? MediaFieldKey { get; }

        /// <summary>Actual media field <c>type</c> discriminator (<c>"IMG"</c> or <c>"IMGS"</c>) when <see cref="MediaFieldKey"/> is set.</summary>
        public string? MediaFieldType { get; }

        /// <summary>
        /// <c>fieldKey</c>s of every non-special <c>required=true</c> field, in document order.
        /// Empty when the tool has no dynamic required inputs.
        /// </summary>
        public IReadOnlyList<string> RequiredDynamicFieldKeys { get; }

        /// <summary>
        /// True for the special runtime field <c>type</c> discriminators
        /// (<c>PROMPT</c>, <c>NEG_PROMPT</c>, <c>WIDTH_HEIGHT</c>, <c>IMG</c>, <c>IMGS</c>, <c>VIDEO</c>) that every
        /// host renders with its own dedicated control.
        /// </summary>
        public static bool IsSpecialFieldType(string type) =>
            type == "PROMPT" || type == "NEG_PROMPT" || type == "WIDTH_HEIGHT" || type == "IMG" || type == "IMGS" || type == "VIDEO";

        /// <summary>Resolves prompt/size/media roles from a tool's node-definition fields tree.</summary>
        public static ToolFieldRoles Resolve(NodeDefModel nodeDef)
        {
            // Nested group fields are flattened, so "first" means first in this flattened order,
            // and grouped fields count too.
            var flat = NodeDefParser.FlattenFields(NodeDefParser.ParseFields(nodeDef.Fields));
            // Type matches are ordinal and case-sensitive, so "prompt" neither fills a role nor
            // counts as special.
            var prompt = flat.FirstOrDefault(f => f.Type == "PROMPT");
            var size = flat.FirstOrDefault(f => f.Type == "WIDTH_HEIGHT");
            // IMG and IMGS share one role; whichever comes first wins, and MediaFieldType records
            // which it was.
            var media = flat.FirstOrDefault(f => f.Type == "IMG" || f.Type == "IMGS");
            // Groups and every special type are skipped. This includes NEG_PROMPT and VIDEO, which
            // have no role property of their own.
            var dynamic = flat.Where(f => !f.IsGroup && f.Required && !IsSpecialFieldType(f.Type))
                              .Select(f => f.FieldKey)
                              .Where(key => !string.IsNullOrWhiteSpace(key))
                              .ToList();
            return new ToolFieldRoles(prompt?.FieldKey, size?.FieldKey, media?.FieldKey, media?.Type, dynamic!);
        }
    }
}
