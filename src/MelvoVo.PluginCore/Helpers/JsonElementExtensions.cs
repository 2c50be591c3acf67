using System.Text.Json;

namespace MelvoVo.PluginCore.Helpers
{
    /// <summary>
    /// System.Text.Json read helpers for parsed node-definition JSON values
    /// (<see cref="JsonElement"/> instances), shared instead of each caller re-implementing its
    /// own <c>TryGetProperty</c>-then-check-<c>ValueKind</c> boilerplate.
    /// </summary>
    public static class JsonElementExtensions
    {
        /// <summary>
        /// Boolean read for a nested display-object property (<c>display.text</c>, <c>display.output</c>, ...)
        /// — false when <paramref name="display"/> isn't an object, when the property is missing, or when
        /// its value isn't a JSON <c>true</c>.
        /// </summary>
        public static bool GetDisplayBool(this JsonElement display, string propertyName)
        {
            if (display.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Only the literal true counts. The string "true" or the number 1 reads as false.
            return display.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Int read that also accepts a numeric JSON string value, because payloads don't always
        /// use literal JSON numbers.
        /// </summary>
        public static bool TryGetInt(this JsonElement element, out int value)
        {
            // TryGetInt32 fails on fractions such as 1.5 and on values outside the int range.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value))
            {
                return true;
            }

            // Strings go through int.TryParse with the current culture, so "42" and " -7 " parse
            // while "1.5" does not.
            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out value))
            {
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Width/height read from a <c>{"width": number, "height": number}</c> subobject; both number-or-string-encoded
        /// values must be positive for success (a zero/negative dimension or an unreadable subobject both fail).
        /// </summary>
        public static bool TryReadWidthHeight(this JsonElement obj, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (obj.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!obj.TryGetProperty("width", out var widthProp) || !widthProp.TryGetInt(out width))
            {
                return false;
            }

            // On failure the outs are not reset: {"width": "1024", "height": 0} returns false with
            // width 1024 and height 0.
            if (!obj.TryGetProperty("height", out var heightProp) || !heightProp.TryGetInt(out height))
            {
                return false;
            }

            return width > 0 && height > 0;
        }
    }
}
