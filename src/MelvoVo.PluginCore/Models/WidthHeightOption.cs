namespace MelvoVo.PluginCore.Models
{
    /// <summary>One option in a WIDTH_HEIGHT-type media field's size dropdown, as extracted from the node-definition <c>display.select.options</c> JSON.</summary>
    public sealed class WidthHeightOption
    {
        /// <summary>
        /// Values are stored unchecked. Options from WidthHeightOptions.Parse always have both
        /// sides positive.
        /// </summary>
        public WidthHeightOption(int width, int height, string text, string value)
        {
            Width = width;
            Height = height;
            Text = text;
            Value = value;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>Raw per-option label from the node-definition JSON (<c>text</c>); may be empty when the option never got one.</summary>
        public string Text { get; }

        /// <summary>Stored/transmitted value (<c>value</c>, e.g. <c>"custom-1024x1024"</c>).</summary>
        public string Value { get; }

        /// <summary>
        /// Zero height gives 0 instead of dividing; 1920x1080 gives about 1.7778.
        /// </summary>
        public double Aspect => Height == 0 ? 0.0 : (double)Width / Height;

        /// <summary>Label shown in the editable size dropdown (mirrors "<c>text (WxH)</c>" when both are known).</summary>
        public string DisplayText
        {
            get
            {
                // Whitespace-only text counts as missing. "Square" at 1024x1024 shows "Square
                // (1024x1024)", while a blank one shows just "1024x1024".
                if (!string.IsNullOrWhiteSpace(Text))
                {
                    return string.Format("{0} ({1}x{2})", Text, Width, Height);
                }

                return string.Format("{0}x{1}", Width, Height);
            }
        }
    }
}
