/*
 * An immutable request body whose only field, the plugin kind, System.Text.Json writes under the
 * name plugin_kind.
 */
using System.Text.Json.Serialization;

namespace MelvoVo.PluginCore.Auth
{
    /// <summary>Body of POST /auth/device/start.</summary>
    public sealed class DeviceStartRequest
    {
        public DeviceStartRequest(string pluginKind)
        {
            PluginKind = pluginKind;
        }

        [JsonPropertyName("plugin_kind")]
        public string PluginKind { get; }
    }
}
