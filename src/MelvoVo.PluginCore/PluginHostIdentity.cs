using System;

namespace MelvoVo.PluginCore
{
    /// <summary>
    /// Plugin-host-specific identity values (for example, <c>DesignerPlugin</c>), so that
    /// PluginCore can serve any plugin host and each host keeps its own token store and
    /// plugin registration.
    /// </summary>
    public sealed class PluginHostIdentity
    {
        /// <summary>Server-side plugin kind, e.g. <c>DesignerPlugin</c>, <c>DesignerInDesignPlugin</c>.</summary>
        public string PluginKind { get; }

        /// <summary>Attribution string stamped onto queued generations.</summary>
        public string GenerateAttribution { get; }

        /// <summary>Host-prefixed environment variable name for the API base URL override.</summary>
        public string ApiBaseUrlEnvVar { get; }

        /// <summary>Folder name under <c>%LOCALAPPDATA%</c> for the token store JSON file.</summary>
        public string TokenStoreFolderName { get; }

        /// <summary>ASCII entropy passed to DPAPI when protecting the token store.</summary>
        public string TokenStoreEntropy { get; }

        /// <summary>Per-host surface tag (e.g. <c>illustrator</c>, <c>indesign</c>).</summary>
        public string SurfaceTag { get; }

        /// <summary>Suggested output file name for downloaded renders, for example <c>illustrator-output.png</c>.</summary>
        public string DefaultOutputFileName { get; }

        /// <summary>
        /// Every argument must be non-blank, else ArgumentException names it. Accepted values are
        /// kept untrimmed.
        /// </summary>
        public PluginHostIdentity(
            string pluginKind,
            string generateAttribution,
            string apiBaseUrlEnvVar,
            string tokenStoreFolderName,
            string tokenStoreEntropy,
            string surfaceTag,
            string defaultOutputFileName)
        {
            PluginKind = Required(pluginKind, nameof(pluginKind));
            GenerateAttribution = Required(generateAttribution, nameof(generateAttribution));
            ApiBaseUrlEnvVar = Required(apiBaseUrlEnvVar, nameof(apiBaseUrlEnvVar));
            TokenStoreFolderName = Required(tokenStoreFolderName, nameof(tokenStoreFolderName));
            TokenStoreEntropy = Required(tokenStoreEntropy, nameof(tokenStoreEntropy));
            SurfaceTag = Required(surfaceTag, nameof(surfaceTag));
            DefaultOutputFileName = Required(defaultOutputFileName, nameof(defaultOutputFileName));
        }

        /// <summary>
        /// PluginKind goes into the path as is, without escaping.
        /// </summary>
        public string OnboardingUrl => $"https://app.melvovo.com/plugins/{PluginKind}/onboarding";

        public string ResolveApiBaseUrl()
        {
            // The variable is read on every call, so a change takes effect without rebuilding this
            // object.
            var raw = Environment.GetEnvironmentVariable(ApiBaseUrlEnvVar);
            var resolved = string.IsNullOrWhiteSpace(raw)
                ? "https://api2.melvovo.com/api/v2"
                : raw.Trim();
            // All trailing slashes are removed so callers can append "/path"; a value ending
            // "/v2//" becomes "/v2".
            return resolved.TrimEnd('/');
        }

        private static string Required(string value, string name)
        {
            // Null, empty and whitespace-only values all count as missing.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{name} is required", name);
            }

            return value;
        }
    }
}
