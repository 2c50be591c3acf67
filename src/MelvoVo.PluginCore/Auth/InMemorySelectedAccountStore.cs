/*
 * Holds the selected account id in one field of this instance only; saving null clears it.
 */
namespace MelvoVo.PluginCore.Auth
{
    public sealed class InMemorySelectedAccountStore : ISelectedAccountStore
    {
        private string? _accountId;

        public string? LoadSelectedAccountId() => _accountId;

        public void SaveSelectedAccountId(string? accountId) => _accountId = accountId;
    }
}
