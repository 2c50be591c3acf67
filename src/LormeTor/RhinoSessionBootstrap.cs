using MelvoVo.PluginCore;
using MelvoVo.PluginCore.Auth;

namespace LormeTor;

public static class RhinoHostIdentity
{
    /// <summary>
    /// These values are handed to the shared core and decide where tokens are stored and which
    /// environment variable overrides the API base URL.
    /// </summary>
    public static readonly PluginHostIdentity Instance = new(
        pluginKind: "rhino",
        surfaceTag: "RHINO",
        apiBaseUrlEnvVar: "RD_RHINO_API_BASE_URL",
        tokenStoreFolderName: "LormeTor",
        tokenStoreEntropy: "LormeTor.auth.v1",
        generateAttribution: "rhino",
        defaultOutputFileName: "rhino-output.png");
}

/// <summary>
/// Wires the shared token lifecycle to this host's Keychain service and the
/// persisted selected-account preference before the first request is issued.
/// </summary>
public static class RhinoSessionBootstrap
{
    private static readonly object Gate = new();
    private static bool _configured;

    public static void EnsureConfigured()
    {
        // Skips the lock on every call after the first.
        if (_configured)
        {
            return;
        }

        lock (Gate)
        {
            // Checked again under the lock so two first callers cannot both run Configure.
            if (_configured)
            {
                return;
            }

            RdSession.Configure(
                RhinoHostIdentity.Instance,
                RhinoSelectedAccountStore.Instance,
                NullSessionAnalytics.Instance);
            _configured = true;
        }
    }
}
