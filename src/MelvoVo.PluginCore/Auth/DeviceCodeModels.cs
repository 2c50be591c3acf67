/*
 * Data shapes for the device-code sign-in exchange: DeviceCodeStart is read from the start
 * response and DeviceCodePollResult from an approved poll, with JsonPropertyName mapping the
 * snake_case wire names. Every string defaults to empty and every list or nested object to a new
 * instance, so a property absent from the JSON leaves a non-null value. The Accounts and
 * NewlyJoinedTeams lists have the element types that AccountSelection's resolvers take.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MelvoVo.PluginCore.Api;

namespace MelvoVo.PluginCore.Auth
{
    /// <summary>
    /// Response from POST /auth/device/code. The host opens verification_url and shows user_code.
    /// </summary>
    public sealed class DeviceCodeStart
    {
        [JsonPropertyName("device_code")]
        public string DeviceCode { get; set; } = string.Empty;

        [JsonPropertyName("user_code")]
        public string UserCode { get; set; } = string.Empty;

        [JsonPropertyName("verification_url")]
        public string VerificationUrl { get; set; } = string.Empty;

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// Stays 0 when the response omits it, because int has no null.
        /// </summary>
        [JsonPropertyName("interval")]
        public int Interval { get; set; }
    }

    /// <summary>
    /// Body of HTTP 200 from POST /auth/device/poll once the user approved.
    /// </summary>
    public sealed class DeviceCodePollResult
    {
        [JsonPropertyName("tokens")]
        public PollTokens Tokens { get; set; } = new PollTokens();

        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = string.Empty;

        [JsonPropertyName("user")]
        public ApiUser User { get; set; } = new ApiUser();

        [JsonPropertyName("accounts")]
        public List<AccountSnapshot> Accounts { get; set; } = new List<AccountSnapshot>();

        /// <summary>
        /// Left empty when absent, which makes ResolveJoinedTeamEntryAccountId return null because
        /// it needs exactly one entry.
        /// </summary>
        [JsonPropertyName("newly_joined_teams")]
        public List<JoinedTeam> NewlyJoinedTeams { get; set; } = new List<JoinedTeam>();
    }

    public sealed class PollTokens
    {
        [JsonPropertyName("id_token")]
        public string IdToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;

        /// <summary>
        /// Stays 0 when the response omits it; the unit is not fixed by this code.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public long ExpiresAt { get; set; }
    }
}
