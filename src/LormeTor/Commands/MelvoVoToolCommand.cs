/*
 * Sets the active tool, which MelvoVoGenerate later uses, from a typed id or name. It needs the
 * tool catalog first and reads the whole line. A blank line keeps the current tool, or cancels
 * when there is none.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoToolCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVoTool";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        try
        {
            // A false return cancels before any prompt appears.
            if (!CommandContext.RequireCatalog()) return Result.Cancel;

            var hasTool = !string.IsNullOrWhiteSpace(CommandContext.ActiveToolId);

            var pick = new GetString();
            pick.SetCommandPrompt("Tool id or name");
            pick.AcceptNothing(true);
            // The current tool's name is the default, so Enter keeps it.
            if (hasTool) pick.SetDefaultString(CommandContext.ActiveToolName());

            // Tool names have spaces in them, so the whole line is the answer.
            var result = pick.GetLiteralString();
            if (result != GetResult.String && result != GetResult.Nothing) return Result.Cancel;

            var typed = result == GetResult.String ? (pick.StringResult() ?? string.Empty).Trim() : string.Empty;

            // A blank line keeps the tool that is already there.
            if (string.IsNullOrWhiteSpace(typed))
            {
                if (!hasTool)
                {
                    RhinoApp.WriteLine("MelvoVo: no tool chosen.");
                    return Result.Cancel;
                }
                RhinoApp.WriteLine("MelvoVo: the active tool is still " + CommandContext.ActiveToolName() + ".");
                return Result.Success;
            }

            var tool = CommandContext.FindTool(typed);
            // FindTool's null ends the command as a failure; this command prints nothing for it.
            if (tool == null) return Result.Failure;

            // Only the id is stored; the name shown elsewhere comes from ActiveToolName.
            CommandContext.ActiveToolId = tool.Id;
            RhinoApp.WriteLine($"MelvoVo: the active tool is {tool.Name} ({tool.Id}). Run MelvoVoGenerate to use it.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            CommandContext.Report(ex);
            return Result.Failure;
        }
    }
}
