using System.Text.Json;

namespace MelvoVo.PluginCore.Helpers
{
    /// <summary>
    /// These instances are shared. System.Text.Json locks options on first use, so changing them
    /// afterwards throws InvalidOperationException. JsonPropertyName attributes override the naming
    /// policy in all three.
    /// </summary>
    public static class JsonSettings
    {
        /// <summary>
        /// Default JSON serializer options (camelCase naming).
        /// </summary>
        public static readonly JsonSerializerOptions Default = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// Pretty-printed JSON serializer options (camelCase naming).
        /// </summary>
        public static readonly JsonSerializerOptions Indented = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        };

        /// <summary>
        /// Options for the runtime orchestrator's DTOs: case-insensitive property matching,
        /// no naming policy, and null values left out when writing.
        /// </summary>
        public static readonly JsonSerializerOptions Api = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };
    }
}
