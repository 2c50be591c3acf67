/*
 * Keeps the panel's user preferences in a JSON file under the roaming application data folder. The
 * file is read on first access and then cached for the process. Each setter updates the cached
 * model and immediately rewrites the whole file. A missing, unreadable or malformed file yields
 * defaults, and write errors are swallowed, so read and write failures do not reach callers. The
 * account-store adapter at the end routes the shared auth layer's selected-account persistence
 * through this same file.
 */
using System.IO;
using System.Text.Json;
using MelvoVo.PluginCore.Auth;
using LormeTor.UI;

namespace LormeTor;

internal static class PluginSettings
{
    public static bool SaveCapturesToUploads
    {
        get => Current.SaveCapturesToUploads;
        set
        {
            Current.SaveCapturesToUploads = value;
            // Save runs on every assignment, even when the value is unchanged, and it serializes
            // the whole model rather than just this property.
            Save();
        }
    }

    public static bool ShowCapturePreview
    {
        get => Current.ShowCapturePreview;
        set
        {
            Current.ShowCapturePreview = value;
            Save();
        }
    }

    public static bool NotifyWhenFinished
    {
        get => Current.NotifyWhenFinished;
        set
        {
            Current.NotifyWhenFinished = value;
            Save();
        }
    }

    /// <summary>Ask before importing when a finished result is a 3D model.</summary>
    public static bool OfferInsertWhenModelReady
    {
        get => Current.OfferInsertWhenModelReady;
        set
        {
            Current.OfferInsertWhenModelReady = value;
            Save();
        }
    }

    public static string? LastToolId
    {
        get => Current.LastToolId;
        set
        {
            Current.LastToolId = value;
            Save();
        }
    }

    public static string? SelectedAccountId
    {
        get => Current.SelectedAccountId;
        set
        {
            Current.SelectedAccountId = value;
            Save();
        }
    }

    /// <summary>
    /// These defaults apply when the file is missing or lacks a property: captures saved, insert
    /// offer on, preview on, notifications off, and both ids null.
    /// </summary>
    private sealed class Model
    {
        public bool SaveCapturesToUploads { get; set; } = true;
        public bool OfferInsertWhenModelReady { get; set; } = true;
        public bool ShowCapturePreview { get; set; } = true;
        public bool NotifyWhenFinished { get; set; }
        public string? LastToolId { get; set; }
        public string? SelectedAccountId { get; set; }
    }

    private static Model? _cached;

    /// <summary>
    /// The first access triggers Load and later accesses reuse _cached. Changes made to the file by
    /// anything else are not picked up while the process runs.
    /// </summary>
    private static Model Current => _cached ??= Load();

    private static string SettingsPath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "LormeTor",
        "panel-settings.json");

    private static Model Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new Model();
            }

            // A file containing the JSON literal null deserializes to null, hence the fallback to
            // a fresh default model.
            return JsonSerializer.Deserialize<Model>(File.ReadAllText(SettingsPath)) ?? new Model();
        }
        catch (System.Exception)
        {
            return new Model();
        }
    }

    private static void Save()
    {
        try
        {
            var folder = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Serializing Current writes every property, so after a successful save the file holds
            // the full model rather than just the changed value.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current));
        }
        catch (System.Exception)
        {
            // Non-critical preference persistence.
        }
    }
}

internal sealed class RhinoSelectedAccountStore : ISelectedAccountStore
{
    /// <summary>
    /// This is a single shared instance with a private constructor. It holds no state and delegates
    /// to PluginSettings, so saving an account id here also rewrites the whole settings file.
    /// </summary>
    public static readonly RhinoSelectedAccountStore Instance = new();

    private RhinoSelectedAccountStore()
    {
    }

    public string? LoadSelectedAccountId()
    {
        return PluginSettings.SelectedAccountId;
    }

    public void SaveSelectedAccountId(string? accountId)
    {
        PluginSettings.SelectedAccountId = accountId;
    }
}
