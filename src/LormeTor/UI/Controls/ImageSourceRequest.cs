namespace LormeTor.UI.Controls;

/// <summary>Where an image field asks for its next image to come from.</summary>
internal enum ImageSourceRequest
{
    /// <summary>
    /// The add-button menu sends Capture through SourceRequested. The Capture button uses
    /// CaptureRequested instead.
    /// </summary>
    Capture,
    Library,
    Uploads,
    Disk
}
