namespace MelvoVo.PluginCore.Auth
{
    /// <summary>Where the host keeps the id of the account the user last picked.</summary>
    public interface ISelectedAccountStore
    {
        /// <summary>
        /// RdSession treats a null or blank result as no saved choice and keeps the personal
        /// account.
        /// </summary>
        string? LoadSelectedAccountId();

        void SaveSelectedAccountId(string? accountId);
    }
}
