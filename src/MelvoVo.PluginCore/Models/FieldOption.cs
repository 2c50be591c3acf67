namespace MelvoVo.PluginCore.Models
{
    /// <summary>
    /// One option in a SELECT-control field's dropdown, as extracted from a parsed field
    /// group's nested <c>display</c> JSON. Plain data, kept in the host-facing (text/value)
    /// vocabulary so a host can render it through its existing dropdown/combo-box UI without
    /// knowing <c>NodeDefParser</c> exists.
    /// </summary>
    public sealed class FieldOption
    {
        /// <summary>
        /// Both values are stored as passed, with no null or blank check. Text may be empty, so
        /// rendering code supplies any fallback label.
        /// </summary>
        public FieldOption(string text, string value)
        {
            Text = text;
            Value = value;
        }

        /// <summary>Raw per-option label from the node-definition JSON (<c>options[].text</c>); may be empty when the option never got one.</summary>
        public string Text { get; }

        /// <summary>Stored/transmitted value (<c>options[].value</c>).</summary>
        public string Value { get; }
    }
}
