using System;
using System.Linq;
using System.Threading;
using MelvoVo.PluginCore.Auth;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoAccountCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVoAccount";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        try
        {
            // Not being signed in cancels rather than fails, because RequireSignedIn has already
            // told the user what to run.
            if (!CommandContext.RequireSignedIn()) return Result.Cancel;

            var session = CommandContext.Session;
            var targets = session.BillingTargets();
            var current = RdSession.Instance.SelectedAccount;

            RhinoApp.WriteLine($"MelvoVo: signed in as {RdSession.Instance.CurrentUser?.Email ?? "(unknown)"}, billing to {current?.DisplayName ?? "your personal account"}.");

            if (session.IsBlocked)
            {
                RhinoApp.WriteLine("  This team has not granted the Rhino plugin, so Create is blocked for it.");
            }

            // One account has nothing to choose, so stop at the note instead of
            // asking a question with a single possible answer.
            if (targets.Count <= 1) return Result.Success;

            // Someone at the prompt sees the choices before typing one.
            if (mode == Rhino.Commands.RunMode.Interactive)
            {
                RhinoApp.WriteLine("  Billing targets:");
                foreach (var account in targets)
                    RhinoApp.WriteLine("    " + account.DisplayName + (account.IsPersonal ? " (personal)" : string.Empty));
            }

            var pick = new GetString();
            pick.SetCommandPrompt("Account to bill to");
            pick.AcceptNothing(true);
            if (current != null) pick.SetDefaultString(current.DisplayName);

            // AcceptNothing with no input is a blank line, which means keep the
            // account that is already there rather than pick a new one.
            var result = pick.Get();
            if (result == GetResult.Nothing) return Result.Success;
            // Escape or any other non-string result cancels without changing the account.
            if (result != GetResult.String) return Result.Cancel;

            var typed = (pick.StringResult() ?? string.Empty).Trim();
            // Input that is only whitespace is treated like a blank line and keeps the current
            // account.
            if (string.IsNullOrWhiteSpace(typed)) return Result.Success;

            var chosen = targets.FirstOrDefault(t =>
                string.Equals(t.Id, typed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.DisplayName, typed, StringComparison.OrdinalIgnoreCase));
            if (chosen == null)
            {
                var partial = targets
                    .Where(t => t.DisplayName.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                // Zero or several partial matches both fail with the count. For example, "studio"
                // matching two teams reports 2.
                if (partial.Count != 1)
                {
                    RhinoApp.WriteLine($"MelvoVo: \"{typed}\" matches {partial.Count} accounts. Type the name exactly.");
                    return Result.Failure;
                }
                chosen = partial[0];
            }

            // A job already in flight was billed the moment its request was
            // accepted, so switching the account cannot move those tokens.
            var inFlight = session.Jobs.Jobs.Count(j => !j.IsTerminal);
            // If the switch throws, the success line is skipped and the catch reports the error.
            CommandContext.Wait(() => session.SelectAccountAsync(chosen.Id, CancellationToken.None));

            RhinoApp.WriteLine("MelvoVo: billing to " + chosen.DisplayName + ".");
            if (inFlight > 0)
            {
                // One run prints "1 run is still in flight and stays billed". Three runs print "3
                // runs are still in flight and stay billed".
                RhinoApp.WriteLine($"  {inFlight} run{(inFlight == 1 ? " is" : "s are")} still in flight and stay{(inFlight == 1 ? "s" : string.Empty)} billed to the previous account.");
            }

            return Result.Success;
        }
        catch (Exception ex)
        {
            CommandContext.Report(ex);
            return Result.Failure;
        }
    }
}
