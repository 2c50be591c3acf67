/*
 * Inserts a model that the panel has already fetched. It takes the pending insert from the
 * session, which holds a result and its bytes, and passes them to ModelInsertFlow. When nothing is
 * pending, the command returns Nothing.
 */
using System;
using LormeTor.RhinoHost;
using Rhino;
using Rhino.Commands;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoInsertLastCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVoInsertLast";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        try
        {
            // The panel fetches the model and leaves it here before it runs this command.
            var pending = CommandContext.Session.TakePendingInsert();
            if (pending == null)
            {
                RhinoApp.WriteLine("MelvoVo: there is no model waiting to be inserted. Use Insert on a 3D result in the panel.");
                return Result.Nothing;
            }

            var (result, bytes) = pending.Value;
            // A false return from the flow ends the command as Cancel, not Failure.
            return ModelInsertFlow.Run(doc, bytes, result.FileName, result.Job.ToolName)
                ? Result.Success
                : Result.Cancel;
        }
        catch (Exception ex)
        {
            CommandContext.Report(ex);
            return Result.Failure;
        }
    }
}
