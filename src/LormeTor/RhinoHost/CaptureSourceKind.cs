namespace LormeTor.RhinoHost
{
    /// <summary>What a <see cref="CaptureSource"/> captures from.</summary>
    internal enum CaptureSourceKind
    {
        /// <summary>A live viewport, captured from whatever it is currently looking at.</summary>
        Viewport,

        /// <summary>A named view, restored onto a viewport at capture time.</summary>
        NamedView
    }
}
