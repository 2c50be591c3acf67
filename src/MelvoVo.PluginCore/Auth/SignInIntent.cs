namespace MelvoVo.PluginCore.Auth
{
    /// <summary>Whether the device sign-in page opens on signing in or on creating an account.</summary>
    public enum SignInIntent
    {
        /// <summary>
        /// SignIn is the intent the three-argument SignInAsync overload passes.
        /// </summary>
        SignIn,
        SignUp,
    }
}
