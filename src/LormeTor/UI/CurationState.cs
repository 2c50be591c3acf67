namespace LormeTor.UI;

/// <summary>Whether the catalogue's kits are still loading, loaded, or could not be loaded.</summary>
internal enum CurationState
{
    /// <summary>
    /// The enum's default value, so KitsState reads Loading before any load has begun.
    /// </summary>
    Loading,
    Ready,
    Unavailable
}
