/*
 * Plain JSON models for user, top-up and account responses, mapped to the API's snake_case field
 * names by attribute. AccountSnapshot also adds computed display helpers, none of which are
 * serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelvoVo.PluginCore.Auth
{
    public sealed class ApiUser
    {
        [JsonPropertyName("uid")]
        public string Uid { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("email_verified")]
        public bool EmailVerified { get; set; }

        [JsonPropertyName("is_admin")]
        public bool IsAdmin { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("created")]
        public string? CreatedAt { get; set; }

        [JsonPropertyName("trial")]
        public bool Trial { get; set; }

        [JsonPropertyName("top_up")]
        public TopUpInfo? TopUp { get; set; }
    }

    public sealed class TopUpInfo
    {
        [JsonPropertyName("available")]
        public bool Available { get; set; }

        [JsonPropertyName("tokens")]
        public long Tokens { get; set; }
    }

    public sealed class AccountSnapshot
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("company_name")]
        public string? CompanyName { get; set; }

        [JsonPropertyName("team_label")]
        public string? TeamLabel { get; set; }

        /// <summary>
        /// Null when the response omits the field; the code here does not fill in defaults.
        /// </summary>
        [JsonPropertyName("permissions")]
        public Dictionary<string, bool>? Permissions { get; set; }

        [JsonPropertyName("permission_settings")]
        public PermissionSettings? PermissionSettings { get; set; }

        [JsonPropertyName("plugin_kinds")]
        public List<string>? PluginKinds { get; set; }

        /// <summary>
        /// Kind is compared case-insensitively, so "personal" counts too; any other value,
        /// including empty, leaves both IsPersonal and IsTeam false.
        /// </summary>
        public bool IsPersonal => string.Equals(Kind, "PERSONAL", System.StringComparison.OrdinalIgnoreCase);
        public bool IsTeam => string.Equals(Kind, "TEAM", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A personal account always shows the fixed text "Personal". Otherwise a blank or
        /// whitespace-only Label falls back to Id, e.g. Label "  " with Id "a1" gives "a1".
        /// </summary>
        public string DisplayName => IsPersonal ? "Personal" : (string.IsNullOrWhiteSpace(Label) ? Id : Label!);

        /// <summary>
        /// Personal accounts never get a company line, even when CompanyName is set; HasCompanyLine
        /// treats a whitespace-only name as absent.
        /// </summary>
        public string CompanyLine => IsPersonal ? string.Empty : (CompanyName ?? string.Empty);
        public bool HasCompanyLine => !string.IsNullOrWhiteSpace(CompanyLine);
    }
}
