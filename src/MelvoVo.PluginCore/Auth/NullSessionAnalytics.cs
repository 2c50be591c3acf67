/*
 * A shared no-op ISessionAnalytics: the private constructor limits it to Instance, and every
 * method ignores its call.
 */
namespace MelvoVo.PluginCore.Auth
{
    public sealed class NullSessionAnalytics : ISessionAnalytics
    {
        public static readonly NullSessionAnalytics Instance = new NullSessionAnalytics();

        private NullSessionAnalytics() { }

        public void SignedIn() { }

        public void Reset() { }

        public void RegisterAccountSuperProps() { }

        public void Identify() { }
    }
}
