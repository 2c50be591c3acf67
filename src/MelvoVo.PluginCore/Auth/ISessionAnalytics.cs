namespace MelvoVo.PluginCore.Auth
{
    /// <summary>Session lifecycle events a host may report to its analytics.</summary>
    public interface ISessionAnalytics
    {
        void SignedIn();

        /// <summary>
        /// RdSession calls this on sign-out, after every bit of session state has been cleared.
        /// </summary>
        void Reset();

        void RegisterAccountSuperProps();

        void Identify();
    }
}
