using System.Net.Http;
using System.Reflection;
using MelvoVo.PluginCore;
using MelvoVo.PluginCore.Auth;

namespace MelvoVo.Tests.TestSupport;

/// <summary>
/// The one session gate for tests (DESIGN.md, "The one gate"). On Linux <see cref="TokenStore"/> refuses to
/// save a session; tests join the session the way the plug-in does on Windows, by giving
/// <see cref="RdSession"/> a token store over DPAPI (which Mono implements). That field is the only
/// private member any test touches.
/// </summary>
public static class TestSession
{
    /// <summary>The Rhino plug-in's host identity.</summary>
    public static PluginHostIdentity Host => LormeTor.RhinoHostIdentity.Instance;

    private static readonly HttpClient Browser = new();
    private static readonly object Gate = new();
    private static bool _configured;

    /// <summary>The process-wide session, wired as the plug-in wires it, against the API stand-in, with the DPAPI token store.</summary>
    public static RdSession Session
    {
        get
        {
            lock (Gate)
            {
                if (!_configured)
                {
                    _ = TestApi.Server;
                    LormeTor.RhinoSessionBootstrap.EnsureConfigured();
                    UseTokenStore(new TokenStore(new DpapiSecretStore(Host)));
                    _configured = true;
                }
                return RdSession.Instance;
            }
        }
    }

    /// <summary>Signed out, with the token store this system gives the program (on Linux it refuses to save).
    /// The next use of <see cref="Session"/> puts the DPAPI store back.</summary>
    public static RdSession SignedOutWithPlatformStore()
    {
        var session = Session;
        session.SignOut();
        lock (Gate)
        {
            UseTokenStore(new TokenStore(Host));
            _configured = false;
        }
        return session;
    }

    private static void UseTokenStore(TokenStore store) =>
        typeof(RdSession).GetField("_tokenStore", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(RdSession.Instance, store);

    /// <summary>Signs in for real: the device code's verification URL is opened as a person's browser would.</summary>
    public static async Task<RdSession> SignInAsync()
    {
        var session = Session;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await session.SignInAsync(new OpensInBrowser(), timeout.Token);
        return session;
    }

    /// <summary>The session, signed in first when it is not.</summary>
    public static async Task<RdSession> SignedInAsync() => Session.IsSignedIn ? Session : await SignInAsync();

    /// <summary>What a person does with the sign-in link: opens it (an HTTP GET), which approves the device.</summary>
    public static async Task OpenInBrowserAsync(string url)
    {
        using var page = await Browser.GetAsync(url);
        page.EnsureSuccessStatusCode();
    }

    private sealed class OpensInBrowser : IProgress<DeviceSignInPrompt>
    {
        public void Report(DeviceSignInPrompt prompt) => _ = OpenInBrowserAsync(prompt.VerificationUrl);
    }
}
