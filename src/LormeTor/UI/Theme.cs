using Eto.Drawing;

namespace LormeTor.UI;

/// <summary>
/// The panel's palette and the two small fonts it uses.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// Eto takes alpha as the last argument of FromArgb, so passing this keeps each palette colour
    /// fully opaque.
    /// </summary>
    private const byte Opaque = byte.MaxValue;

    /// <summary>The accent colour; the signed-in state takes it.</summary>
    public static readonly Color Accent = Color.FromArgb(111, 75, 196, Opaque);

    /// <summary>A lighter step of the accent.</summary>
    public static readonly Color AccentLight = Color.FromArgb(143, 106, 216, Opaque);

    /// <summary>A darker step of the accent.</summary>
    public static readonly Color AccentPressed = Color.FromArgb(87, 57, 156, Opaque);

    /// <summary>The panel canvas, #15131C.</summary>
    public static readonly Color Canvas = Color.FromArgb(21, 19, 28, Opaque);

    /// <summary>A control on the canvas, one step lighter than it.</summary>
    public static readonly Color CanvasRaised = Color.FromArgb(37, 34, 48, Opaque);

    /// <summary>Body text on the canvas.</summary>
    public static readonly Color OnCanvas = Color.FromArgb(236, 234, 242, Opaque);

    /// <summary>Secondary text on the canvas.</summary>
    public static readonly Color OnCanvasMuted = Color.FromArgb(138, 134, 148, Opaque);

    /// <summary>Hairlines and section dividers.</summary>
    public static readonly Color Rule = Color.FromArgb(58, 54, 70, Opaque);

    /// <summary>The warning hue, used for a blocked account.</summary>
    public static readonly Color Warning = Color.FromArgb(138, 63, 34, Opaque);

    /// <summary>
    /// Muted text — captions, headings and written states such as
    /// "Checking sign-in..." and "Not signed in".
    /// </summary>
    public static readonly Color Muted = Color.FromArgb(0x77, 0x77, 0x77);

    /// <summary>Subheader grey.</summary>
    public static readonly Color Subheader = Color.FromArgb(0x66, 0x66, 0x66);

    /// <summary>Caption: the default system font at a small size, no bold.</summary>
    public static Font CaptionFont() =>
        new(SystemFont.Default, 7.5f, FontDecoration.None);

    /// <summary>Section headings: the system bold font at caption size.</summary>
    public static Font SectionFont() =>
        new(SystemFont.Bold, 7.5f, FontDecoration.None);
}
