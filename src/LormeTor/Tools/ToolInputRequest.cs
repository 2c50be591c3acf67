using MelvoVo.PluginCore.Models;

namespace LormeTor.Tools;

/// <summary>
/// What a command-line run supplies for a tool's inputs; <see cref="ToolInputPlan"/> fills in the rest
/// from the tool's own defaults.
/// </summary>
internal sealed class ToolInputRequest
{
    /// <summary>
    /// A null prompt falls back to the tool's default prompt, while an empty or blank one omits the
    /// prompt. A negative seed counts as random, and an IMG field uses only the first image.
    /// </summary>
    public string? Prompt { get; set; }

    /// <summary>A fixed seed, or null for a random one each run.</summary>
    public long? Seed { get; set; }

    /// <summary>The declared output size to ask for, or null to use the capture's own size.</summary>
    public WidthHeightOption? Size { get; set; }

    /// <summary>The pixel size of the capture sent with the run, if any.</summary>
    public (int Width, int Height)? CaptureSize { get; set; }

    /// <summary>Image descriptors, as <see cref="UI.InputImage.BuildDescriptor"/> makes them.</summary>
    public IReadOnlyList<object> Images { get; set; } = new List<object>();
}
