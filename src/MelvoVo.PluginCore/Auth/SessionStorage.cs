using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvoVo.PluginCore.Auth;

/// <summary>Persisted auth fields written to the platform secret store.</summary>
public sealed class PersistedTokens
{
    /// <summary>Long-lived refresh token (<c>refreshToken</c>).</summary>
    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>Stable device identifier (<c>deviceId</c>).</summary>
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;
}

public sealed class TokenStoreException : Exception
{
    public TokenStoreException(string message) : base(message) { }

    public TokenStoreException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Saves and restores <c>PersistedTokens</c> through the platform secret store
/// (keychain on macOS, DPAPI on Windows; other systems cannot save a session).
/// </summary>
public sealed class TokenStore
{
    /// <summary>
    /// Null properties are left out of the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly ISecretStore _store;

    /// <summary>Production store for <paramref name="host"/>.</summary>
    public TokenStore(PluginHostIdentity host)
        : this(ResolveStore(host ?? throw new ArgumentNullException(nameof(host))))
    {
    }

    /// <summary>Store over an explicit backend.</summary>
    internal TokenStore(ISecretStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    internal static ISecretStore ResolveStore(PluginHostIdentity host)
    {
        // Only Windows and macOS get a real backend. Elsewhere Load returns null and Save throws
        // TokenStoreException.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new DpapiSecretStore(host);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return new KeychainSecretStore(host);
        return new UnsupportedSecretStore();
    }

    /// <summary>
    /// Load persisted tokens, or null if there is no valid saved session. Missing, empty,
    /// corrupt, or unreadable secrets are treated as "no session" at this layer.
    /// </summary>
    public PersistedTokens Load()
    {
        try
        {
            var payload = _store.Read();
            // An empty or whitespace payload means nothing was ever saved, or it was cleared.
            if (string.IsNullOrWhiteSpace(payload)) return null;
            var parsed = JsonSerializer.Deserialize<PersistedTokens>(payload, JsonOptions);
            // A blank refresh token means no session, even if a device id was saved.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.RefreshToken)) return null;
            return parsed;
        }
        catch
        {
            // Read failures, bad JSON and backend errors all become null, so callers cannot tell a
            // corrupt store from an empty one.
            return null;
        }
    }

    /// <summary>Persist tokens. Backend failures surface to the caller.</summary>
    public void Save(PersistedTokens tokens)
    {
        // Null is rejected before anything is written, so the existing secret stays untouched.
        if (tokens is null) throw new ArgumentNullException(nameof(tokens));
        // Backend exceptions propagate, unlike in Load and Clear.
        _store.Write(JsonSerializer.Serialize(tokens, JsonOptions));
    }

    /// <summary>Delete persisted auth. Idempotent and never throws.</summary>
    public void Clear()
    {
        try
        {
            _store.Clear();
        }
        catch
        {
            // Best effort only; do not break sign-out.
        }
    }
}

/// <summary>Fail-closed stub for platforms with no implemented secret store.</summary>
internal sealed class UnsupportedSecretStore : ISecretStore
{
    /// <summary>
    /// Null here makes Load report no session rather than fail.
    /// </summary>
    public string Read() => null;

    public void Write(string payload) => throw new TokenStoreException(
        "This operating system has no secret store the plugin can use, so the session cannot be saved.");

    /// <summary>
    /// Clearing does nothing and never throws, so sign-out still completes on these systems.
    /// </summary>
    public void Clear() { }
}
