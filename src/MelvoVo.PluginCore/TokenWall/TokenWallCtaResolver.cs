using System.Globalization;

namespace MelvoVo.PluginCore.TokenWall;

/// <summary>
/// Minimal structural subset of the orchestrator's
/// <c>pluginRunPrechargeDeniedOutput</c> the resolver reads.
/// </summary>
public sealed class TokenWallInput
{
    /// <summary>
    /// Defaults to false, so an input that never sets it resolves to the verify CTA regardless of
    /// BlockCode.
    /// </summary>
    public bool EmailVerified { get; set; }

    /// <summary>Account kind the caller is currently running under (e.g. "PERSONAL", "TEAM", "ORG").</summary>
    public string AccountKind { get; set; } = "PERSONAL";

    /// <summary>Surface tag the host already stamps on every API call.</summary>
    public string Surface { get; set; } = "plugin";

    public string? BlockCode { get; set; }

    public long? TopUpTokens { get; set; }
}

/// <summary>
/// Typed container for one CTA (label + absolute URL targeted at
/// app.melvovo.com).
/// </summary>
public sealed class TokenWallCtaAction
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Typed container for the resolved CTA shape: a Headline line and one primary
/// action plus an optional secondary.
/// </summary>
public sealed class TokenWallCta
{
    /// <summary>Variant identifier (e.g. "verify", "get_tokens", "team_depleted") useful for callers/tests.</summary>
    public string Variant { get; set; } = "";

    public string Headline { get; set; } = "";
    public TokenWallCtaAction? Primary { get; set; }
    public TokenWallCtaAction? Secondary { get; set; }
}

/// <summary>
/// Pure resolver that turns a precharge-denied payload into the right CTA shape.
/// It targets plain <c>https://app.melvovo.com</c> URLs. Resolution table:
/// unverified email -> "Verify email" / verification; verified + PERSONAL depleted ->
/// "Get more tokens" / subscriptions + optional top-up secondary (omits the secondary option if TopUpTokens is not positive);
/// verified + TEAM/ORG depleted -> "Contact your account admin" / no CTA.
/// </summary>
public static class TokenWallCtaResolver
{
    // Base URL of the web app the user is sent to.
    private const string WebAppBaseUrl = "https://app.melvovo.com";

    /// <summary>
    /// Returns null for null input, and also for verified users whose block code is neither
    /// INSUFFICIENT_BALANCE nor EMAIL_NOT_VERIFIED.
    /// </summary>
    public static TokenWallCta? Resolve(TokenWallInput? input)
    {
        if (input is null)
        {
            return null;
        }

        // Unverified wins over every block code, so an unverified user with INSUFFICIENT_BALANCE
        // still gets verify. Block codes compare ordinally and case-sensitively.
        var isUnverifiedEmail = !input.EmailVerified
                                || string.Equals(input.BlockCode, "EMAIL_NOT_VERIFIED", System.StringComparison.Ordinal);
        if (isUnverifiedEmail)
        {
            return new TokenWallCta
            {
                Variant = "verify",
                Headline = "Verify your email to unlock free tokens",
                Primary = new TokenWallCtaAction
                {
                    Label = "Verify email",
                    Url = WebUrl("/email-verification", input.Surface),
                },
            };
        }

        var isDepleted = string.Equals(input.BlockCode, "INSUFFICIENT_BALANCE", System.StringComparison.Ordinal);
        if (!isDepleted)
        {
            // Any other (including unknown) code gets no CTA.
            return null;
        }

        // AccountKind compares case-insensitively. Any other kind, including empty or unknown
        // ones, falls through to team_depleted.
        if (string.Equals(input.AccountKind, "PERSONAL", System.StringComparison.OrdinalIgnoreCase))
        {
            TokenWallCtaAction? secondary = null;
            // Null, zero or negative TopUpTokens leave no secondary action; 1000 is shown as
            // "1,000".
            if (input.TopUpTokens is > 0)
            {
                // en-US style grouping ("1,000") via InvariantCulture, independent of
                // the current culture.
                var formattedTokens = input.TopUpTokens.Value.ToString("N0", CultureInfo.InvariantCulture);
                secondary = new TokenWallCtaAction
                {
                    Label =
                        $"One-time top-up: {formattedTokens} tokens (does not roll over)",
                    Url = WebUrl("/go-to-payment?checkoutAction=runnitsEarlyTopUp", input.Surface),
                };
            }

            return new TokenWallCta
            {
                Variant = "get_tokens",
                Headline = "You are out of tokens",
                Primary = new TokenWallCtaAction
                {
                    Label = "Get more tokens",
                    Url = WebUrl("/runnit/subscriptions", input.Surface),
                },
                Secondary = secondary,
            };
        }

        return new TokenWallCta
        {
            Variant = "team_depleted",
            Headline = "Your team's monthly token budget is used up. Contact your account admin to request more.",
            Primary = null,
            Secondary = null,
        };
    }

    private static string WebUrl(string path, string? surface)
    {
        // A path that already has a query gets "&", so the top-up path ends
        // "?checkoutAction=runnitsEarlyTopUp&surface=plugin".
        var separator = path.IndexOf('?') >= 0 ? "&" : "?";
        // Surface is appended unencoded. Null concatenates as an empty string, leaving "surface=".
        return WebAppBaseUrl + path + separator + "surface=" + surface;
    }
}
