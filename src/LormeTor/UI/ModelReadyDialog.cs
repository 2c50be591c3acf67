/*
 * Shows a modal yes/no prompt once a 3D model is ready. It returns true when the user picks Insert
 * and false for Not now. The "don't ask again" choice is kept apart from that result and exposed
 * through DontAskAgain, which the caller can read after the dialog closes.
 */
using Eto.Drawing;
using Eto.Forms;

namespace LormeTor.UI;

/// <summary>
/// Asked once, after a 3D job succeeds, whether to bring the model into Rhino rather than leaving
/// the user to find the file and import it by hand. A tool that makes no model never reaches this.
/// </summary>
internal sealed class ModelReadyDialog : Dialog<bool>
{
    /// <summary>
    /// Read only through DontAskAgain; ticking it does not change the dialog's result.
    /// </summary>
    private readonly CheckBox _dontAskAgain;

    public ModelReadyDialog(string toolName)
    {
        Title = "3D model ready";
        Resizable = false;
        Padding = new Padding(14);

        _dontAskAgain = new CheckBox { Text = "Don't ask again" };

        var insert = new Button { Text = "Insert into model" };
        insert.Click += (_, _) => Close(true);

        var notNow = new Button { Text = "Not now" };
        notNow.Click += (_, _) => Close(false);

        // Enter triggers Insert and Escape triggers Not now, so keyboard dismissal returns false.
        DefaultButton = insert;
        AbortButton = notNow;

        Content = new StackLayout
        {
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label
                {
                    // A null toolName leaves the sentence starting with "finished".
                    Text = $"{toolName} finished your 3D model. Insert it into the open Rhino model now?",
                    Wrap = WrapMode.Word,
                    Width = 320
                },
                new Label
                {
                    Text = "You can also insert it later from the Library tab, under This session.",
                    TextColor = Theme.Muted,
                    Font = SystemFonts.Default(7.5f),
                    Wrap = WrapMode.Word,
                    Width = 320
                },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_dontAskAgain, expand: true),
                        notNow,
                        insert
                    }
                }
            }
        };
    }

    /// <summary>
    /// Checked is a nullable bool, so only an explicit tick counts; null or an undetermined state
    /// reads as false.
    /// </summary>
    public bool DontAskAgain => _dontAskAgain.Checked == true;
}
