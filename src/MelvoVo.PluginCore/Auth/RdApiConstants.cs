using System;

namespace MelvoVo.PluginCore.Auth;

/// <summary>Production endpoint constants. <see cref="RdSession.Host"/> is the single config input.</summary>
public static class RdApiConstants
{
    public const string ProdApiBaseUrl = "https://api2.plugin-service.example/api/v2";
    public const string ManageDevicesUrl = "https://app.plugin-service.example/auth/devices";
    public const string PrivacyPolicyUrl = "https://www.plugin-service.example/privacy-policy";
    public const string TermsOfServiceUrl = "https://www.plugin-service.example/terms-of-service";
    public const string CookiePolicyUrl = "https://www.plugin-service.example/cookie-policy";
    public const string PostHogIngestUrl = "https://us.i.posthog.com/i/v0/e/";

    /// <summary>
    /// Client-side analytics token is a shared secret: embedders should inject the real token at
    /// build or deploy time instead of using the repository constant. <see cref="PostHogProjectTokenEnvVar"/>
    /// overrides this value at runtime.
    /// </summary>
    public const string PostHogProjectToken = "YOUR_POSTHOG_PROJECT_TOKEN";
    public const string PostHogProjectTokenEnvVar = "POSTHOG_PROJECT_TOKEN";

    /// <summary>Resolve the PostHog project token: env var overrides the compile-time default.</summary>
    public static string ResolvePostHogProjectToken()
    {
        // The variable is read on every call, so a change applies on the next call without a
        // restart.
        var fromEnv = Environment.GetEnvironmentVariable(PostHogProjectTokenEnvVar);
        // The value is trimmed, and a blank or whitespace-only variable falls back to the
        // constant, so the result is never null.
        return (string.IsNullOrWhiteSpace(fromEnv) ? PostHogProjectToken : fromEnv.Trim()) ?? string.Empty;
    }
    public const string PersonalAccountId = "personal";
}
