/*
 * Submits one run of the active tool from the Rhino command line, without waiting for its result.
 * It gets the active tool's input plan, refuses early when a required input can't come from Rhino
 * or the job list is at capacity, then asks for a prompt if the tool has a prompt field. It takes
 * the pinned or a fresh viewport capture, builds a ToolInputRequest, and checks the tool's
 * required inputs against it. Only then does it build a GenerationRequest and submit it to the
 * session's jobs. Any exception is passed to CommandContext.Report and ends the command as a
 * failure.
 */
using System;
using System.Collections.Generic;
using MelvoVo.PluginCore.Api;
using LormeTor.Jobs;
using LormeTor.Tools;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoCommand = Rhino.Commands.Command;

namespace LormeTor.Commands;

public sealed class MelvoVoGenerateCommand : RhinoCommand
{
    public override string EnglishName => "MelvoVoGenerate";

    protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        try
        {
            var plan = CommandContext.RequireActiveTool();
            // A null plan ends the command as cancelled, with nothing submitted.
            if (plan == null) return Result.Cancel;

            // Nothing typed here could supply these, so refuse before asking.
            if (plan.UnsupportedRequiredLabels.Count > 0)
            {
                RhinoApp.WriteLine($"MelvoVo: {plan.ToolName} needs {string.Join(", ", plan.UnsupportedRequiredLabels)}, which Rhino cannot supply. Run MelvoVoTool to pick another tool.");
                return Result.Failure;
            }

            var session = CommandContext.Session;
            // Capacity is checked before prompting, so the user is not asked for a prompt that
            // could not be sent.
            if (session.Jobs.AtCapacity)
            {
                RhinoApp.WriteLine("MelvoVo: ten runs are already in flight. Wait for one to finish.");
                return Result.Cancel;
            }

            string prompt = null;
            if (plan.PromptField != null)
            {
                var get = new GetString();
                get.SetCommandPrompt("Prompt");
                get.AcceptNothing(true);
                // The default string lets a bare Enter take the last prompt.
                if (!string.IsNullOrWhiteSpace(CommandContext.LastPrompt)) get.SetDefaultString(CommandContext.LastPrompt);

                // A prompt is a sentence, so the whole line is the answer.
                var result = get.GetLiteralString();
                // Any result other than a typed line or an empty line, such as Escape, cancels the
                // command.
                if (result != GetResult.String && result != GetResult.Nothing) return Result.Cancel;

                // A blank line reuses the last prompt.
                var typed = result == GetResult.String ? (get.StringResult() ?? string.Empty).Trim() : string.Empty;
                prompt = string.IsNullOrWhiteSpace(typed) ? CommandContext.LastPrompt : typed;
                // LastPrompt is stored as an empty string, not null, when neither a typed nor an
                // earlier prompt exists.
                CommandContext.LastPrompt = prompt ?? string.Empty;
            }

            // A pinned capture is used until it is cleared; otherwise each run takes its own.
            var capture = CommandContext.PinnedCapture ?? CommandContext.CaptureActiveViewport(doc, plan);

            var files = new List<GenerateFile>();
            var images = new List<object>();
            // files goes to BuildDescriptor and then to the GenerationRequest, so whatever the
            // descriptor adds travels with the run.
            if (plan.ImageField != null && capture != null)
                images.Add(capture.BuildDescriptor(files));

            // With no capture, both sizes stay null; otherwise MatchSize picks a size from the
            // capture's width and height.
            var request = new ToolInputRequest
            {
                Prompt = prompt,
                Images = images,
                Size = capture == null ? null : plan.MatchSize(capture.Width, capture.Height),
                CaptureSize = capture == null ? null : (capture.Width, capture.Height),
            };

            // This check waits until the request is built, because only then are the prompt and
            // images known. For example, a tool that needs an image fails here when no viewport
            // could be captured.
            var missing = plan.MissingRequiredLabels(request);
            if (missing.Count > 0)
            {
                RhinoApp.WriteLine($"MelvoVo: {plan.ToolName} needs {string.Join(", ", missing)}. Nothing was submitted.");
                return Result.Failure;
            }

            // images is non-empty only when capture is non-null, so capture.Preview is read only
            // in that case.
            var generation = new GenerationRequest(plan.ToolId, plan.ToolName, plan.ToolFieldsHash, plan.BuildInputs(request), files, 1)
            {
                InputPreview = images.Count > 0 ? capture.Preview : null,
                FromPanel = false,
            };
            var job = session.Jobs.Submit(generation);
            job.Settings = plan.DescribeSettings(request);
            // The mirror task is discarded, not awaited, so the command returns while it runs.
            if (images.Count > 0) _ = session.MirrorCaptureToUploadsAsync(capture);

            RhinoApp.WriteLine($"MelvoVo: {plan.ToolName} is running, billed to {session.SelectedAccountName() ?? "your personal account"}. " + "The result appears in the panel's Library tab, under This session.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            CommandContext.Report(ex);
            return Result.Failure;
        }
    }
}
