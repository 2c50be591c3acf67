using System.Collections.Generic;
using System.Text.Json;

namespace MelvoVo.PluginCore.Models
{
    /// <summary>
    /// Reads a parsed field group's <c>display.text/.radio/.image.options</c> array without
    /// switching on the presentation type.
    /// </summary>
    public static class FieldOptions
    {
        /// <summary>
        /// Keys are probed in this order. The first one whose value is an object with an options
        /// property wins.
        /// </summary>
        private static readonly string[] PresentationKeys = new[] { "text", "radio", "image" };

        /// <summary>
        /// SELECT-control options from a parsed group's nested <c>display</c> JSON; empty when
        /// <paramref name="display"/> is not an object or has no options. The presentation key
        /// is probed generically rather than switched on.
        /// </summary>
        public static IReadOnlyList<FieldOption> Parse(JsonElement display)
        {
            if (display.ValueKind != JsonValueKind.Object)
            {
                return new List<FieldOption>();
            }

            foreach (var key in PresentationKeys)
            {
                if (!display.TryGetProperty(key, out var presentation) || presentation.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!presentation.TryGetProperty("options", out var options))
                {
                    continue;
                }

                // An options value that is not an array gives an empty list here; it does not fall
                // through to the next key.
                return ParseArray(options);
            }

            return new List<FieldOption>();
        }

        private static List<FieldOption> ParseArray(JsonElement optionsArray)
        {
            var parsed = new List<FieldOption>();
            if (optionsArray.ValueKind != JsonValueKind.Array)
            {
                return parsed;
            }

            foreach (var option in optionsArray.EnumerateArray())
            {
                // A missing or non-scalar text or value becomes "", so every array element yields
                // one option. For example, {"value":2} gives text "" and value "2".
                var text = option.TryGetProperty("text", out var textProp) ? ScalarText(textProp) : "";
                var value = option.TryGetProperty("value", out var valueProp) ? ScalarText(valueProp) : "";
                parsed.Add(new FieldOption(text, value));
            }

            return parsed;
        }

        /// <summary>A string as it is; a number or a boolean as its JSON text, as a field's default is read.</summary>
        private static string ScalarText(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "",
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.GetRawText(),
                _ => "",
            };
        }
    }
}
