namespace LormeTor.UI;

/// <summary>Which of the account's galleries an asset view shows.</summary>
internal enum AssetSource
{
    /// <summary>Everything made on the site.</summary>
    Library,

    /// <summary>What you have uploaded.</summary>
    Uploads
}
