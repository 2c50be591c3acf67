/*
 * Opens the MelvoVo panel when it is hidden and closes it when it is visible, so running the
 * command twice returns to the first state.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using LormeTor.UI;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVo";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        var panelId = MelvoVoPanel.PanelId;

        // Visibility is checked first so the command toggles instead of always opening.
        if (Panels.IsPanelVisible(panelId))
        {
            Panels.ClosePanel(panelId);
            RhinoApp.WriteLine("MelvoVo panel closed.");
        }
        else
        {
            Panels.OpenPanel(panelId);
            RhinoApp.WriteLine("MelvoVo panel opened.");
        }

        return Result.Success;
    }
}
