using System.Collections.Generic;
using System.Text.Json;

namespace MelvoVo.PluginCore.Models
{
    /// <summary>
    /// A single, root- or group-scoped node definition, pre-extracted from a full
    /// node-definition JSON document.
    /// </summary>
    public sealed class NodeDefModel
    {
        /// <summary>
        /// Only the three-argument constructor sets these. When set they win over Root, which then
        /// stays default(JsonElement).
        /// </summary>
        private readonly string? _idOverride;
        private readonly JsonElement? _fieldsOverride;
        private readonly JsonElement? _numResultsOverride;

        /// <summary>
        /// The owning JsonDocument must stay undisposed while this model is read. Root must be an
        /// object, since TryGetProperty throws on any other kind.
        /// </summary>
        public NodeDefModel(JsonElement root)
        {
            Root = root;
        }

        public NodeDefModel(string id, JsonElement fields, JsonElement numResults)
        {
            _idOverride = id;
            _fieldsOverride = fields;
            _numResultsOverride = numResults;
        }

        /// <summary>The backing JSON body this model was extracted from.</summary>
        public JsonElement Root { get; }

        public string Id => _idOverride ?? (Root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "");

        /// <summary>
        /// A missing property yields default(JsonElement) with ValueKind Undefined, which
        /// ParseFields turns into an empty list.
        /// </summary>
        public JsonElement Fields => _fieldsOverride
                                     ?? (Root.TryGetProperty("fields", out var fieldsProp) ? fieldsProp : default);

        public JsonElement NumResults => _numResultsOverride
                                         ?? (Root.TryGetProperty("num_results", out var numResultsProp) ? numResultsProp : default);
    }

    /// <summary>
    /// A recursive view of one runtime field-descriptor node — either a leaf field or a group
    /// (<c>isGroup=true</c>, which hosts <c>display</c> rules plus a nested <c>fields</c> array).
    /// </summary>
    public sealed class FieldNode
    {
        public bool IsGroup { get; init; }

        public string Label { get; init; } = "";

        public string Subheader { get; init; } = "";

        public string FieldKey { get; init; } = "";

        public string Type { get; init; } = "";

        public bool Required { get; init; }

        /// <summary>Runtime display rule container; a host walks what it understands (e.g. <c>display.size.mode&gt;aspect</c>) and ignores the rest.</summary>
        public JsonElement Display { get; init; }

        /// <summary>Server-published default value, used to seed the form before the user touches anything.</summary>
        public JsonElement DefaultValue { get; init; }

        public List<FieldNode> Children { get; } = new List<FieldNode>();
    }

    /// <summary>Parses a node-definition JSON fields array into a <see cref="FieldNode"/> tree.</summary>
    public static class NodeDefParser
    {
        public static List<FieldNode> ParseFields(JsonElement fieldsArray)
        {
            var result = new List<FieldNode>();
            // Non-arrays, including the Undefined default, give an empty list rather than an
            // error.
            if (fieldsArray.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var fieldJson in fieldsArray.EnumerateArray())
            {
                if (fieldJson.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // When present, isGroup must be a JSON boolean, because GetBoolean throws on any
                // other kind.
                if (fieldJson.TryGetProperty("isGroup", out var isGroupProp) && isGroupProp.GetBoolean())
                {
                    var group = new FieldNode
                    {
                        IsGroup = true,
                        Label = GetString(fieldJson, "label"),
                        Subheader = GetString(fieldJson, "subheader"),
                        Display = fieldJson.TryGetProperty("display", out var displayProp) ? displayProp : default,
                    };
                    // A non-array fields value gives no children. Groups ignore fieldKey, type,
                    // required and defaultValue.
                    if (fieldJson.TryGetProperty("fields", out var childFieldsArray))
                    {
                        group.Children.AddRange(ParseFields(childFieldsArray));
                    }

                    result.Add(group);
                    continue;
                }

                // Leaves ignore subheader and nested fields. Required is true only for a literal
                // JSON true.
                result.Add(new FieldNode
                {
                    IsGroup = false,
                    FieldKey = GetString(fieldJson, "fieldKey"),
                    Type = GetString(fieldJson, "type"),
                    Label = GetString(fieldJson, "label"),
                    Required = fieldJson.TryGetProperty("required", out var requiredProp) && requiredProp.ValueKind == JsonValueKind.True,
                    Display = fieldJson.TryGetProperty("display", out var leafDisplayProp) ? leafDisplayProp : default,
                    DefaultValue = fieldJson.TryGetProperty("defaultValue", out var defaultProp) ? defaultProp : default,
                });
            }

            return result;
        }

        /// <summary>Recursively flattens a parsed tree to its non-group leaf fields, in document order.</summary>
        public static List<FieldNode> FlattenFields(IEnumerable<FieldNode> nodes)
        {
            var result = new List<FieldNode>();
            // Empty groups contribute nothing, and recursion depth follows group nesting.
            foreach (var node in nodes)
            {
                if (node.IsGroup)
                {
                    result.AddRange(FlattenFields(node.Children));
                }
                else
                {
                    result.Add(node);
                }
            }

            return result;
        }

        /// <summary>
        /// A missing property or JSON null gives "". A present value of any other non-string kind
        /// makes GetString throw.
        /// </summary>
        private static string GetString(JsonElement obj, string propName) =>
            obj.TryGetProperty(propName, out var prop) ? prop.GetString() ?? "" : "";
    }
}
