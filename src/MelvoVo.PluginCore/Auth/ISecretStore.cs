namespace MelvoVo.PluginCore.Auth
{
    /// <summary>A platform secret store holding one opaque payload per plugin host.</summary>
    internal interface ISecretStore
    {
        /// <summary>The saved payload, or null when nothing is saved.</summary>
        string? Read();

        /// <summary>
        /// Replaces any earlier payload, because the store holds one payload per host.
        /// </summary>
        void Write(string payload);

        void Clear();
    }
}
