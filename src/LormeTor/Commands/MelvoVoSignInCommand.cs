using System;
using System.Threading;
using MelvoVo.PluginCore.Auth;
using Rhino;
using Rhino.Commands;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoSignInCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVoSignIn";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        try
        {
            var session = CommandContext.Session;
            if (session.IsSignedIn)
            {
                // Reached only when already signed in, so this prints the current account and does
                // not start a new device sign-in.
                CommandContext.RequireSignedIn();
                RhinoApp.WriteLine($"MelvoVo: already signed in as {RdSession.Instance.CurrentUser?.Email ?? "(unknown)"}, billing to {RdSession.Instance.SelectedAccount?.DisplayName ?? "your personal account"}.");
                return Result.Success;
            }

            RhinoApp.WriteLine("MelvoVo: starting sign-in...");
            // CancellationToken.None: nothing here stops the sign-in, so the command blocks until
            // it completes or throws.
            CommandContext.Wait(() => RdSession.Instance.SignInAsync(new CommandLinePrompt(), CancellationToken.None));

            RhinoApp.WriteLine($"MelvoVo: signed in as {RdSession.Instance.CurrentUser?.Email ?? "(unknown)"}, billing to {RdSession.Instance.SelectedAccount?.DisplayName ?? "your personal account"}.");
            // The panel shows the signed-out view until it hears the account changed, and lists the tools loaded here.
            CommandContext.Wait(() => session.LoadToolsAsync(CancellationToken.None));
            session.RaiseAccountChanged();
            return Result.Success;
        }
        catch (TokenStoreException ex)
        {
            // The session could not be kept on this system, so the sign-in does not stand.
            RhinoApp.WriteLine("MelvoVo: sign-in failed. " + ex.Message);
            return Result.Failure;
        }
        catch (Exception ex)
        {
            CommandContext.Report(ex);
            return Result.Failure;
        }
    }

    /// <summary>
    /// Prints the code as soon as it is issued. Progress&lt;T&gt; would post it to the
    /// captured context, which is blocked while the command waits on the sign-in.
    /// </summary>
    private sealed class CommandLinePrompt : IProgress<DeviceSignInPrompt>
    {
        /// <summary>
        /// Called off the blocked UI thread; RhinoApp.WriteLine is called directly, not marshalled.
        /// </summary>
        public void Report(DeviceSignInPrompt value)
        {
            RhinoApp.WriteLine($"MelvoVo: your sign-in code is {value.UserCode}.");
            RhinoApp.WriteLine($"  Approve it at {value.VerificationUrl} (opening in your browser). Waiting for approval...");
        }
    }
}
