namespace MelvoVo.PluginCore.Api
{
    /// <summary>Broad media bucket of a result or an upload.</summary>
    public enum MediaKind
    {
        /// <summary>
        /// Bucket for anything that is not an image, video or 3D asset.
        /// </summary>
        Image,
        Video,
        Asset3D,
        Other,
    }
}
