using Eto.Forms;

namespace LormeTor.UI.Controls;

/// <summary>The one button on a view that does the main thing, in the accent colour.</summary>
internal sealed class AccentButton : Button
{
    public AccentButton()
    {
        // The text uses OnCanvas so it stays readable on the accent fill.
        BackgroundColor = Theme.Accent;
        TextColor = Theme.OnCanvas;
    }
}
