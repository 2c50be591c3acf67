using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelvoVo.PluginCore.Api;

namespace MelvoVo.PluginCore.Auth;

/// <summary>Published when the device code is issued; the host must show the user code.</summary>
public sealed class DeviceSignInPrompt
{
    public string UserCode { get; init; } = string.Empty;
    public string VerificationUrl { get; init; } = string.Empty;
}

/// <summary>Thrown when an API call needs a signed-in session and there isn't one.</summary>
public sealed class NotSignedInException : Exception
{
    public NotSignedInException() : base("Not signed in. Use Sign in first.") { }
}

/// <summary>
/// Process-wide singleton. Owns sign-in, the device id, the persisted refresh token, current
/// account state and the resolved plugin permissions.
/// </summary>
public sealed class RdSession
{
    private static PluginHostIdentity _host;

    private static ISelectedAccountStore _accountStore;

    /// <summary>One-time host wiring; must run before <see cref="Instance"/> first resolves.</summary>
    public static void Configure(PluginHostIdentity host, ISelectedAccountStore accountStore, ISessionAnalytics analytics = null)
    {
        // Configure must run before Instance is first read. The constructor builds the token store
        // from this host and reads the account store once. A later Configure changes BaseUrl and
        // PluginKind lookups but not the token store.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _accountStore = accountStore ?? throw new ArgumentNullException(nameof(accountStore));
        // A null analytics argument becomes the no-op instance, so callers never need a null
        // check.
        _analytics = analytics ?? NullSessionAnalytics.Instance;
    }

    /// <summary>
    /// Lazy runs the constructor once, even under concurrent first access. It also caches a thrown
    /// exception, so reading Instance before Configure leaves Instance failing for the rest of the
    /// process.
    /// </summary>
    private static readonly Lazy<RdSession> _instance = new(() => new RdSession());
    public static RdSession Instance => _instance.Value;

    public static PluginHostIdentity Host =>
        _host ?? throw new InvalidOperationException(
            $"{nameof(RdSession)}.{nameof(Configure)} must be called with a {nameof(PluginHostIdentity)} before the session is used.");

    private static ISelectedAccountStore AccountStore =>
        _accountStore ?? throw new InvalidOperationException(
            $"{nameof(RdSession)}.{nameof(Configure)} must be called with an {nameof(ISelectedAccountStore)} before the session is used.");

    private readonly HttpClient _http = new();
    private readonly TokenStore _tokenStore;
    private IdTokenProvider _idTokenProvider;
    /// <summary>
    /// This is static so Configure can set it before the instance exists. Its initializer gives the
    /// no-op default when Configure is given none.
    /// </summary>
    private static ISessionAnalytics _analytics = NullSessionAnalytics.Instance;

    private RdSession()
    {
        // Fail fast when no host identity has been configured.
        _tokenStore = new TokenStore(Host);
        // This reads the token store and the account store only, with no network call. Accounts
        // stay empty and permissions stay Denied until RefreshAccountsAsync.
        Restore();
    }

    /// <summary>API origin resolved by the host identity.</summary>
    public string BaseUrl => Host.ResolveApiBaseUrl();

    /// <summary>The configured host identity.</summary>
    public PluginHostIdentity HostIdentity => Host;

    public bool IsSignedIn { get; private set; }

    public string DeviceId { get; private set; } = string.Empty;

    public ApiUser CurrentUser { get; private set; }

    /// <summary>Personal and team accounts; empty until /me is fetched.</summary>
    public IReadOnlyList<AccountSnapshot> Accounts { get; private set; } = Array.Empty<AccountSnapshot>();

    /// <summary>AccountId of the selected account.</summary>
    public string SelectedAccountId { get; private set; } = RdApiConstants.PersonalAccountId;

    /// <summary>Plugin permissions for the selected account.</summary>
    public ResolvedPluginPermissions CurrentPermissions { get; private set; } = ResolvedPluginPermissions.Denied;

    public AccountSnapshot SelectedAccount => PluginPermissions.FindActiveAccount(Accounts, SelectedAccountId);

    private void Restore()
    {
        // The selection is restored independently of whether a saved session exists.
        var saved = AccountStore.LoadSelectedAccountId();
        // A blank saved id keeps the personal default. The selection is kept even when no tokens
        // are saved.
        if (!string.IsNullOrWhiteSpace(saved)) SelectedAccountId = saved;

        var tokens = _tokenStore.Load();
        if (tokens is null) return;
        DeviceId = tokens.DeviceId;
        // Only the refresh token is known here, so there is no cached id token yet, unlike after
        // SignInAsync.
        _idTokenProvider = new IdTokenProvider(_http, BaseUrl, tokens.RefreshToken,
            rotated => PersistRotatedRefreshToken(rotated));
        IsSignedIn = true;
    }

    /// <summary>Sign in with the default sign-in intent.</summary>
    public Task SignInAsync(IProgress<DeviceSignInPrompt> prompt, CancellationToken ct)
        => SignInAsync(prompt, SignInIntent.SignIn, ct);

    /// <summary>
    /// Device Code sign-in. Publishes the prompt (user code + verification URL) to the host,
    /// opens the verification URL, polls to tokens, persists the refresh token, seeds the account
    /// list and selection.
    /// </summary>
    public async Task SignInAsync(IProgress<DeviceSignInPrompt> prompt, SignInIntent intent, CancellationToken ct = default)
    {
        var flow = new DeviceFlow(_http, BaseUrl, Host.PluginKind);
        var start = await flow.StartAsync(ct).ConfigureAwait(false);

        var verificationUrl = DeviceFlow.VerificationUrlForIntent(start.VerificationUrl, intent);
        // The prompt is reported before the browser opens, because opening may fail silently and
        // the host must still show the code.
        prompt?.Report(new DeviceSignInPrompt { UserCode = start.UserCode, VerificationUrl = verificationUrl });
        TryOpenUrl(verificationUrl);

        // This waits until the code is approved, expires or ct is cancelled; nothing above is
        // undone if it throws.
        var result = await flow.PollAsync(start.DeviceCode, start.Interval, start.ExpiresIn, ct).ConfigureAwait(false);

        // The refresh token is saved before in-memory state changes, so a restart can restore it
        // even if a later step throws.
        _tokenStore.Save(new PersistedTokens { RefreshToken = result.Tokens.RefreshToken, DeviceId = result.DeviceId });

        DeviceId = result.DeviceId;
        CurrentUser = result.User;
        // A null list becomes empty, so account lookups and permission resolution never get null.
        Accounts = result.Accounts ?? new List<AccountSnapshot>();
        _idTokenProvider = new IdTokenProvider(_http, BaseUrl, result.Tokens.RefreshToken,
            rotated => PersistRotatedRefreshToken(rotated), result.Tokens.IdToken, result.Tokens.ExpiresAt);

        // A just-approved team link wins over the default selection.
        SetSelectedAccount(AccountSelection.ResolveJoinedTeamEntryAccountId(result.NewlyJoinedTeams, Accounts)
            ?? ResolveDefaultAccountId());
        // IsSignedIn turns true only after the selection and permissions exist.
        IsSignedIn = true;
        _analytics.SignedIn();
    }

    /// <summary>Clear the saved session.</summary>
    public void SignOut()
    {
        // SelectedAccountId is neither reset nor removed from the account store, so the next
        // sign-in starts its default resolution from it.
        _tokenStore.Clear();
        _idTokenProvider = null;
        IsSignedIn = false;
        DeviceId = string.Empty;
        CurrentUser = null;
        Accounts = Array.Empty<AccountSnapshot>();
        CurrentPermissions = ResolvedPluginPermissions.Denied;
        // Reset the analytics identity so events from the signed-out session are not linked.
        _analytics.Reset();
    }

    /// <summary>Refresh /me: user, accounts and resolved permissions. Retryable on failure.</summary>
    public async Task RefreshAccountsAsync(CancellationToken ct = default)
    {
        // When signed out this is a no-op rather than a NotSignedInException.
        if (!IsSignedIn) return;
        var client = new RdApiClient(this);
        var me = await client.GetMeAsync(ct).ConfigureAwait(false);
        CurrentUser = me.User;
        Accounts = me.Accounts ?? new List<AccountSnapshot>();
        // The current selection is passed through ResolveActiveAccountId against the new account
        // list before it is saved and permissions are recomputed.
        SetSelectedAccount(ResolveDefaultAccountId());
        _analytics.RegisterAccountSuperProps();
        _analytics.Identify();
    }

    /// <summary>Current ID token, exchanging as needed.</summary>
    public Task<string> GetIdTokenAsync(CancellationToken ct)
    {
        // A signed-out session throws here; it never returns a null token.
        if (_idTokenProvider is null) throw new NotSignedInException();
        return _idTokenProvider.GetAsync(ct);
    }

    /// <summary>Switch the active account; persists the selection and re-resolves permissions.</summary>
    public void SetSelectedAccount(string accountId)
    {
        // A blank id falls back to the personal account, and other ids are trimmed, e.g. "  t7 "
        // becomes "t7". The selection is saved even while Accounts is still empty.
        SelectedAccountId = string.IsNullOrWhiteSpace(accountId) ? RdApiConstants.PersonalAccountId : accountId.Trim();
        AccountStore.SaveSelectedAccountId(SelectedAccountId);
        RecomputePermissions();
    }

    private void RecomputePermissions()
    {
        // This depends on Accounts, SelectedAccountId and the host's plugin kind. Change any of
        // them and this must run again, which SetSelectedAccount does.
        CurrentPermissions = PluginPermissions.ResolveActive(Accounts, SelectedAccountId, Host.PluginKind);
    }

    /// <summary>True while the selected team's plugin access is revoked — a
    /// blocked team is distinct from not being signed in.</summary>
    public bool IsPluginBlockedForSelectedTeam
    {
        get
        {
            var a = SelectedAccount;
            // A personal account, or no matching account, is never reported as blocked.
            if (a is null || !a.IsTeam) return false;
            // While permissions are not Ready (unresolved), the team is not shown as blocked.
            return CurrentPermissions.Ready && !CurrentPermissions.PluginEnabled;
        }
    }

    /// <summary>Human label of the selected account for blocked-team copy.</summary>
    public string SelectedTeamLabel
    {
        get
        {
            var a = SelectedAccount;
            return a is null || !a.IsTeam ? "this team" : a.DisplayName;
        }
    }

    // ---- URL helpers ----

    /// <summary>Open a URL in the system browser (host-agnostic helper).</summary>
    public static void OpenUrl(string url) => TryOpenUrl(url);

    /// <summary>Open the web page for managing signed-in devices.</summary>
    public static void OpenManageDevices() => TryOpenUrl(RdApiConstants.ManageDevicesUrl);

    /// <summary>Open the host's onboarding page.</summary>
    public static void OpenOnboarding() => TryOpenUrl(Host.OnboardingUrl);

    public static void OpenPrivacyPolicy() => TryOpenUrl(RdApiConstants.PrivacyPolicyUrl);

    public static void OpenTermsOfService() => TryOpenUrl(RdApiConstants.TermsOfServiceUrl);

    public static void OpenCookiePolicy() => TryOpenUrl(RdApiConstants.CookiePolicyUrl);

    private string ResolveDefaultAccountId()
    {
        return AccountSelection.ResolveActiveAccountId(Accounts, SelectedAccountId);
    }

    private void PersistRotatedRefreshToken(string rotated)
    {
        // The stored record is reloaded so the rotation keeps its other fields. A missing record
        // starts from a fresh one.
        var tokens = _tokenStore.Load() ?? new PersistedTokens();
        tokens.RefreshToken = rotated;
        // A blank in-memory device id, as right after Restore with an empty stored id, keeps
        // whatever device id was stored.
        if (!string.IsNullOrWhiteSpace(DeviceId)) tokens.DeviceId = DeviceId;
        _tokenStore.Save(tokens);
    }

    private static void TryOpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute is needed to hand a URL to the default browser. Without it, .NET
            // tries to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Host may open the URL itself; never fatal.
        }
    }
}
