/*
 * Pins a render of the active viewport as the input later generations use, after a prompt where
 * the grid and selected-objects options can be toggled or the pinned capture cleared. When a tool
 * is chosen, its plan supplies the declared sizes the capture is fitted to; otherwise the plan
 * stays null and the capture is sized without it. The option values are stored in CommandContext,
 * so the next capture starts from them.
 */
using System;
using LormeTor.RhinoHost;
using LormeTor.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoCaptureCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVoCapture";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        try
        {
            if (!CommandContext.RequireSignedIn()) return Result.Cancel;

            // The options are not a dialog of one-off questions: what a capture
            // shows when a tool runs depends on them, so they are asked of the
            // prompt that names the capture and remembered for the next one.
            var plan = string.IsNullOrWhiteSpace(CommandContext.ActiveToolId)
                ? null
                : CommandContext.RequireActiveTool();

            // Each toggle starts from the remembered value, and "No" and "Yes" are its off and on
            // labels.
            var includeGrid = new OptionToggle(CommandContext.IncludeGrid, "No", "Yes");
            var selected = new OptionToggle(CommandContext.SelectedObjectsOnly, "No", "Yes");

            var get = new GetOption();
            get.SetCommandPrompt("Capture the active viewport");
            get.AcceptNothing(true);
            get.AddOptionToggle("Grid", ref includeGrid);
            get.AddOptionToggle("SelectedObjectsOnly", ref selected);
            var clear = get.AddOption("Clear");

            while (true)
            {
                var result = get.Get();
                // Enter with no option ends the prompt and goes on to capture; Escape or any other
                // result cancels without saving the toggles.
                if (result == GetResult.Nothing) break;
                if (result != GetResult.Option) return Result.Cancel;

                // Picking a toggle flips its value in place, and the loop asks again; only Clear
                // leaves the loop early.
                if (get.OptionIndex() != clear) continue;

                CommandContext.ClearCapture();
                RhinoApp.WriteLine("MelvoVo: capture cleared. Each generation will take its own from now on.");
                return Result.Success;
            }

            // These are written back before capturing because CaptureActiveViewport reads them
            // from CommandContext, not from the toggles.
            CommandContext.IncludeGrid = includeGrid.CurrentValue;
            CommandContext.SelectedObjectsOnly = selected.CurrentValue;

            var capture = CommandContext.CaptureActiveViewport(doc, plan);
            if (capture == null)
            {
                RhinoApp.WriteLine("MelvoVo: there is no active viewport to capture.");
                return Result.Failure;
            }

            // Replaces any earlier pin; changing the active tool also clears it.
            CommandContext.PinCapture(capture);
            // Mirrored so the panel shows what will go up.
            CommandContext.Session.MirrorCaptureToUploadsAsync(capture);

            RhinoApp.WriteLine($"MelvoVo: pinned {capture.Label} at {capture.Width} x {capture.Height}. " + "Every MelvoVoGenerate uses it until you capture again.");

            return Result.Success;
        }
        catch (Exception ex)
        {
            CommandContext.Report(ex);
            return Result.Failure;
        }
    }
}
