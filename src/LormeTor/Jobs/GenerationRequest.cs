using System.Collections.Generic;
using Eto.Drawing;
using MelvoVo.PluginCore.Api;

namespace LormeTor.Jobs;

/// The inputs a job submits, kept so a failed run can be sent again.
internal sealed class GenerationRequest
{
    /// <summary>
    /// inputs and files are stored as passed. Changes the caller makes to them later show up when a
    /// failed run is sent again.
    /// </summary>
    public GenerationRequest(
        string toolId,
        string toolName,
        string toolFieldsHash,
        IDictionary<string, object> inputs,
        IReadOnlyList<GenerateFile> files,
        int numResults)
    {
        ToolId = toolId;
        ToolName = toolName;
        ToolFieldsHash = toolFieldsHash;
        Inputs = inputs;
        Files = files;
        NumResults = numResults;
    }

    /// Stable id of the tool the job ran against. The display name below is
    /// collected once for display and never used to reconstruct the request.
    public string ToolId { get; }

    public string ToolName { get; }

    /// The server uses the hash to reject a generation if the plugin has not
    /// adopted the latest exposed field set.
    public string ToolFieldsHash { get; set; }

    public IDictionary<string, object> Inputs { get; }

    public IReadOnlyList<GenerateFile> Files { get; }

    /// <summary>
    /// NumResults is kept exactly as given, so a resend asks for the same count as the first run.
    /// </summary>
    public int NumResults { get; }

    /// <summary>Thumbnail of what went in, for the job's tile.</summary>
    public Bitmap InputPreview { get; set; }

    /// <summary>Whether the job came from the panel rather than the command.</summary>
    public bool FromPanel { get; set; }
}
