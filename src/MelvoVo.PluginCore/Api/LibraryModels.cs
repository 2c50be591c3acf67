using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace MelvoVo.PluginCore.Api
{
    // Typed models + query/helper builders for the library, tools, and kits.

    /// <summary>One library generation (a single taggable result).</summary>
    public sealed class LibraryItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("run_id")] public string RunId { get; set; } = string.Empty;
        [JsonPropertyName("result_id")] public string ResultId { get; set; } = string.Empty;
        [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("thumb_url")] public string? ThumbUrl { get; set; }
        [JsonPropertyName("mime_type")] public string? MimeType { get; set; }
        [JsonPropertyName("width")] public int? Width { get; set; }
        [JsonPropertyName("height")] public int? Height { get; set; }
        [JsonPropertyName("tool_id")] public string? ToolId { get; set; }
        [JsonPropertyName("created")] public string? Created { get; set; }

        /// <summary>Broad media kind, computed from the wire <see cref="Type"/> / MIME.</summary>
        public MediaKind Kind => MediaKinds.KindFor(Type, MimeType);
        public bool IsImage => Kind == MediaKind.Image;

        /// <summary>Best thumbnail URL to display, falling back to the full URL.</summary>
        public string? PreviewUrl => string.IsNullOrWhiteSpace(ThumbUrl) ? Url : ThumbUrl;

        /// <summary>Preview URL for images; for other media, the thumbnail only when it is distinct from the full asset.</summary>
        public string? DrawablePreviewUrl
        {
            get
            {
                // An image's full URL is itself drawable, so PreviewUrl's fallback to Url applies
                // here.
                if (IsImage)
                    return PreviewUrl;
                // A non-image's full URL is the video or model itself, so it is never offered for
                // drawing. A thumbnail identical to it (ordinal comparison) counts as no preview.
                if (string.IsNullOrWhiteSpace(ThumbUrl) || string.Equals(ThumbUrl, Url, StringComparison.Ordinal))
                    return null;
                return ThumbUrl;
            }
        }

        /// <summary>File extension (with a leading dot) for save-as, derived from the MIME type or else the URL.</summary>
        public string Extension => MediaKinds.ExtensionFor(MimeType, Url);
    }

    /// <summary>One uploaded input-library item.</summary>
    public sealed class UploadItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("mime_type")] public string? MimeType { get; set; }
        [JsonPropertyName("size_bytes")] public long? SizeBytes { get; set; }
        [JsonPropertyName("width")] public int? Width { get; set; }
        [JsonPropertyName("height")] public int? Height { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("thumb_url")] public string? ThumbUrl { get; set; }
        [JsonPropertyName("created")] public string? Created { get; set; }

        /// <summary>
        /// Uploads are always reported as images, whatever their MIME type says.
        /// </summary>
        public MediaKind Kind => MediaKind.Image;
        /// <summary>
        /// A blank thumbnail falls back to the full URL, which may itself be null.
        /// </summary>
        public string? PreviewUrl => string.IsNullOrWhiteSpace(ThumbUrl) ? Url : ThumbUrl;
        public string Extension => MediaKinds.ExtensionFor(MimeType, Url);
    }

    /// <summary>
    /// A generation input, by value, sent beside the request or as an upload part.
    /// </summary>
    public sealed class GenerateFile
    {
        /// <summary>Raw file bytes.</summary>
        public byte[] Bytes { get; }
        /// <summary>MIME type, e.g. <c>image/png</c>.</summary>
        public string ContentType { get; }
        /// <summary>File name as sent.</summary>
        public string FileName { get; }

        /// <summary>Wraps a file's <paramref name="bytes"/> with its content type and name.</summary>
        public GenerateFile(byte[] bytes, string contentType, string fileName)
        {
            // The array is stored by reference, not copied, and no argument is checked. Later
            // changes by the caller show through.
            Bytes = bytes;
            ContentType = contentType;
            FileName = fileName;
        }
    }

    /// <summary>
    /// <c>input_refs[]</c> object builders.
    /// </summary>
    public static class InputRef
    {
        /// <summary>Refers to the caller's multipart file part at <paramref name="fileIndex"/>.</summary>
        public static object Multipart(int fileIndex) => new Dictionary<string, object>
        {
            ["kind"] = "MULTIPART",
            ["file_index"] = fileIndex
        };

        /// <summary>A library item, by id.</summary>
        public static object Library(string id) => new Dictionary<string, object>
        {
            ["kind"] = "LIBRARY_REF",
            ["id"] = id
        };

        /// <summary>An uploaded item, by upload id.</summary>
        public static object Upload(string uploadId) => new Dictionary<string, object>
        {
            ["kind"] = "UPLOAD_REF",
            ["id"] = uploadId
        };
    }

    /// <summary>A group tool tag — a model family or a media type — usable as a filter value.</summary>
    public sealed class ToolTag
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("label")] public string? Label { get; set; }
    }

    /// <summary>
    /// One kit from <c>GET /api/v2/tools</c>: its label and icon, its tabs, and its tools.
    /// </summary>
    public sealed class Kit
    {
        /// <summary>Tab name that selects every tool (not a real tab).</summary>
        public const string AllTab = "All";

        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
        [JsonPropertyName("icon")] public string? Icon { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        /// <summary>Tab tags present in this kit.</summary>
        [JsonPropertyName("kit_tags")] public List<string> KitTags { get; set; } = new List<string>();
        [JsonPropertyName("default_tool_id")] public string? DefaultToolId { get; set; }
        [JsonPropertyName("tools")] public List<KitTool> Tools { get; set; } = new List<KitTool>();

        /// <summary>Tab strip: the <see cref="AllTab"/> pseudo-tab first, then this kit's real tabs.</summary>
        public IReadOnlyList<string> Tabs
        {
            get
            {
                // A fresh list is built on every read. Blank kit tags are dropped but duplicates
                // are kept. A real tag spelled "All" would add a second All tab, and ToolsForTab
                // would also treat it as every tool.
                var tabs = new List<string> { AllTab };
                tabs.AddRange(KitTags.Where(t => !string.IsNullOrWhiteSpace(t)));
                return tabs;
            }
        }

        /// <summary>Tools for a tab: all of them for <see cref="AllTab"/> or an empty tab, otherwise those carrying it.</summary>
        public IReadOnlyList<KitTool> ToolsForTab(string tab)
        {
            // For All, the kit's own Tools list is returned rather than a copy. Every other tab
            // gets a new list.
            if (string.IsNullOrEmpty(tab) || tab == AllTab)
                return Tools;
            // Matching is exact and case-sensitive. A whitespace-only tab is not treated as All
            // and reaches this filter.
            return Tools.Where(entry => entry.KitTags.Contains(tab)).ToList();
        }
    }

    /// <summary>One tool entry in a kit: its summary, its tabs, and its labels.</summary>
    public sealed class KitTool
    {
        [JsonPropertyName("tool")] public ToolSummary Tool { get; set; } = new ToolSummary();
        [JsonPropertyName("kit_tags")] public List<string> KitTags { get; set; } = new List<string>();
        [JsonPropertyName("labels")] public List<KitLabel> Labels { get; set; } = new List<KitLabel>();
    }

    /// <summary>A tool-card badge from the platform.</summary>
    public sealed class KitLabel
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("icon")] public string? Icon { get; set; }
        [JsonPropertyName("label")] public string? Label { get; set; }
    }

    /// <summary>Envelope for <c>GET /api/v2/tools</c>: the kits.</summary>
    public sealed class KitListResponse
    {
        [JsonPropertyName("data")] public List<Kit> Data { get; set; } = new List<Kit>();
    }

    /// <summary>
    /// A library filter: tool/tag facets plus a date window. Every parameter is optional;
    /// an unset one matches everything. Maps onto the API's query params (tool_id,
    /// aspect_ratio, resolution, model_family_tool_tag_id, media_tool_tag_id, favorited,
    /// start_utc). Two independent tag families: one for the model family, one for the
    /// media type.
    /// </summary>
    public sealed class LibraryFilters : IEquatable<LibraryFilters>
    {
        /// <summary>Exact tool UUID to filter by; <c>null</c> means any tool.</summary>
        public string? ToolId { get; set; }
        /// <summary>Exact aspect-ratio value to filter by; <c>null</c> means any.</summary>
        public string? AspectRatio { get; set; }
        /// <summary>Resolution bucket to filter by (<c>1K</c>, <c>2K</c>, <c>4K+</c>); <c>null</c> means any.</summary>
        public string? Resolution { get; set; }
        /// <summary>Model-family group-tag UUID to filter by; <c>null</c> means any family.</summary>
        public string? ModelFamilyToolTagId { get; set; }
        /// <summary>Media-type group-tag UUID to filter by; <c>null</c> means any media type.</summary>
        public string? MediaToolTagId { get; set; }
        /// <summary>Show only favorited generations.</summary>
        public bool Favorited { get; set; }
        /// <summary>Only generations from the last N days; <c>null</c>/non-positive means any time.</summary>
        public int? WithinDays { get; set; }

        /// <summary>How many filters are set, for a header badge. A date window counts.</summary>
        public int ActiveCount => ToQuery().Count;
        /// <summary>Whether any filter is set.</summary>
        public bool IsActive => ActiveCount > 0;

        /// <summary>A deep copy, so a pending edit can be discarded.</summary>
        public LibraryFilters Clone() => new LibraryFilters
        {
            ToolId = ToolId,
            AspectRatio = AspectRatio,
            Resolution = Resolution,
            ModelFamilyToolTagId = ModelFamilyToolTagId,
            MediaToolTagId = MediaToolTagId,
            Favorited = Favorited,
            WithinDays = WithinDays
        };

        /// <summary>Query parameters for these filters; an unset one is omitted.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> ToQuery(DateTime? now = null)
        {
            // Parameters come out in a fixed order. ActiveCount counts exactly these entries, so
            // anything added here also changes the badge.
            var query = new List<KeyValuePair<string, string>>();
            Add("tool_id", ToolId, query);
            Add("aspect_ratio", AspectRatio, query);
            Add("resolution", Resolution, query);
            Add("model_family_tool_tag_id", ModelFamilyToolTagId, query);
            Add("media_tool_tag_id", MediaToolTagId, query);
            if (Favorited)
                Add("favorited", "true", query);
            // Zero and negative windows emit nothing, so they behave like "Any time" and are not
            // counted by ActiveCount.
            if (WithinDays.HasValue && WithinDays.Value > 0)
            {
                // Converting to UTC is what makes the literal 'Z' in the format true.
                // ToUniversalTime treats a caller-supplied time with Kind Unspecified as local and
                // shifts it. DateTime.UtcNow is already UTC and passes through unchanged.
                DateTime reference = (now ?? DateTime.UtcNow).ToUniversalTime();
                // The window ends at the reference instant and starts whole days before it. With
                // WithinDays 7 the start is exactly 7 × 24 hours earlier, to the second.
                DateTime start = reference.AddDays(-WithinDays.Value);
                // Invariant culture keeps digits and separators fixed whatever the user's locale.
                Add("start_utc", start.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), query);
            }
            return query;
        }

        private static void Add(string key, string? value, List<KeyValuePair<string, string>> query)
        {
            // Whitespace-only values count as unset, so they are neither sent nor counted.
            if (!string.IsNullOrWhiteSpace(value))
                query.Add(new KeyValuePair<string, string>(key, value!));
        }

        /// <summary>
        /// Equality compares the stored values, not the emitted query. A null ToolId and an empty
        /// one differ here, even though ToQuery omits both. A new property must be added here, to
        /// GetHashCode, to Clone and to ToQuery.
        /// </summary>
        public bool Equals(LibraryFilters other) =>
            other != null
            && string.Equals(ToolId, other.ToolId, StringComparison.Ordinal)
            && string.Equals(AspectRatio, other.AspectRatio, StringComparison.Ordinal)
            && string.Equals(Resolution, other.Resolution, StringComparison.Ordinal)
            && string.Equals(ModelFamilyToolTagId, other.ModelFamilyToolTagId, StringComparison.Ordinal)
            && string.Equals(MediaToolTagId, other.MediaToolTagId, StringComparison.Ordinal)
            && Favorited == other.Favorited
            && WithinDays == other.WithinDays;

        /// <summary>
        /// Any argument that is not a LibraryFilters becomes null through the cast and compares
        /// unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as LibraryFilters);

        /// <summary>
        /// This hashes the same fields as Equals, so equal filters hash alike. string.GetHashCode
        /// is ordinal, which matches the Ordinal comparisons. unchecked lets the multiply-add wrap
        /// on overflow instead of throwing in a checked build.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + (ToolId?.GetHashCode() ?? 0);
                h = h * 31 + (AspectRatio?.GetHashCode() ?? 0);
                h = h * 31 + (Resolution?.GetHashCode() ?? 0);
                h = h * 31 + (ModelFamilyToolTagId?.GetHashCode() ?? 0);
                h = h * 31 + (MediaToolTagId?.GetHashCode() ?? 0);
                h = h * 31 + Favorited.GetHashCode();
                h = h * 31 + (WithinDays?.GetHashCode() ?? 0);
                return h;
            }
        }
    }

    /// <summary>A labelled filter option: what the picker shows vs. the value it filters on.</summary>
    public sealed class FilterChoice<T>
    {
        /// <summary>Wraps a display <paramref name="label"/> and the filter <paramref name="value"/> it selects.</summary>
        public FilterChoice(string label, T value) { Label = label; Value = value; }

        /// <summary>Text shown in the picker.</summary>
        public string Label { get; }
        /// <summary>Filter value this option applies.</summary>
        public T Value { get; }

        /// <summary>
        /// Pickers that display ToString show the label, not the value.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Fixed filter option lists. The aspect/resolution/date values are the API's wire values.
    /// </summary>
    public static class LibraryFilterChoices
    {
        public static readonly IReadOnlyList<FilterChoice<string>> Aspects =
            new List<FilterChoice<string>>
            {
                new FilterChoice<string>("Any aspect", null),
                new FilterChoice<string>("1:1 (Square)", "1:1"),
                new FilterChoice<string>("16:9 (Landscape)", "16:9"),
                new FilterChoice<string>("2:1", "2:1"),
                new FilterChoice<string>("3:2", "3:2"),
                new FilterChoice<string>("4:3", "4:3"),
                new FilterChoice<string>("21:9 (Ultrawide)", "21:9"),
                new FilterChoice<string>("9:16 (Portrait)", "9:16"),
                new FilterChoice<string>("2:3", "2:3"),
                new FilterChoice<string>("3:4", "3:4"),
                // The "not a listed aspect" catch-all value, filterable so any odd-shaped
                // generation is still reachable.
                new FilterChoice<string>("Other", "OTHER")
            };

        public static readonly IReadOnlyList<FilterChoice<string>> Resolutions =
            new List<FilterChoice<string>>
            {
                new FilterChoice<string>("Any resolution", null),
                new FilterChoice<string>("1K (~1024px)", "1K"),
                new FilterChoice<string>("2K (~2048px)", "2K"),
                new FilterChoice<string>("4K+ (4096px and up)", "4K+")
            };

        public static readonly IReadOnlyList<FilterChoice<int?>> DateWindows =
            new List<FilterChoice<int?>>
            {
                new FilterChoice<int?>("Any time", null),
                new FilterChoice<int?>("Past 24 hours", 1),
                new FilterChoice<int?>("Past 7 days", 7),
                new FilterChoice<int?>("Past 30 days", 30),
                new FilterChoice<int?>("Past 12 months", 365)
            };

        public static readonly IReadOnlyList<FilterChoice<bool>> Favorites =
            new List<FilterChoice<bool>>
            {
                new FilterChoice<bool>("All generations", false),
                new FilterChoice<bool>("Favorited only", true)
            };
    }

    /// <summary>Classification of generated/uploaded media, by type name, MIME type, or URL.</summary>
    public static class MediaKinds
    {
        private static readonly Dictionary<string, MediaKind> TypeKinds
            = new Dictionary<string, MediaKind>(StringComparer.OrdinalIgnoreCase)
            {
                ["IMG"] = MediaKind.Image,
                ["VID"] = MediaKind.Video,
                ["ASSET_3D"] = MediaKind.Asset3D,
                ["MODEL"] = MediaKind.Asset3D,
                ["LAYERS"] = MediaKind.Other,
                ["TEXT"] = MediaKind.Other
            };

        private static readonly Dictionary<string, string> MimeExtensions
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["image/png"] = ".png",
                ["image/jpeg"] = ".jpg",
                ["image/webp"] = ".webp",
                ["video/mp4"] = ".mp4",
                ["video/webm"] = ".webm",
                ["video/quicktime"] = ".mov",
                ["model/gltf-binary"] = ".glb",
                ["model/gltf+json"] = ".gltf",
                ["model/vnd.usdz+zip"] = ".usdz",
                ["model/obj"] = ".obj",
                ["model/stl"] = ".stl"
            };

        private static readonly HashSet<string> Asset3DMimes = new HashSet<string>(
            new[]
            {
                "model/gltf-binary", "model/gltf+json", "model/vnd.usdz+zip",
                "model/obj", "model/stl", "application/octet-stream"
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Media kind from the result type name, falling back to the MIME type.
        /// </summary>
        public static MediaKind KindFor(string typeName, string mimeType)
        {
            // A known type name (trimmed, any case) wins over the MIME type, so a "LAYERS" result
            // served as image/png is still Other. Only an empty or unknown type name falls through
            // to the MIME checks.
            if (!string.IsNullOrWhiteSpace(typeName) && TypeKinds.TryGetValue(typeName.Trim(), out var kind))
                return kind;

            // Parameters are dropped first, so "image/png; charset=binary" matches as "image/png".
            string bare = BareMime(mimeType);
            if (bare.Length == 0)
                return MediaKind.Other;
            if (bare.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return MediaKind.Image;
            if (bare.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                return MediaKind.Video;
            // application/octet-stream is in the 3D set, so an untyped result with that MIME is
            // classed as Asset3D. The image/ and video/ prefixes are tested before this set.
            if (Asset3DMimes.Contains(bare))
                return MediaKind.Asset3D;
            return MediaKind.Other;
        }

        /// <summary>File extension for a MIME type, then for a URL, else <c>.bin</c>.</summary>
        public static string ExtensionFor(string mimeType, string url)
        {
            string bare = BareMime(mimeType);
            // A MIME type missing from the table, such as image/gif, does not go straight to
            // ".bin". The URL suffix is tried next.
            if (bare.Length > 0 && MimeExtensions.TryGetValue(bare, out var ext))
                return ext;
            return SuffixOf(url) ?? ".bin";
        }

        /// <summary>Display name for a media kind.</summary>
        public static string DisplayName(MediaKind kind)
        {
            switch (kind)
            {
                case MediaKind.Image: return "Image";
                case MediaKind.Video: return "Video";
                case MediaKind.Asset3D: return "3D model";
                default: return "File";
            }
        }

        /// <summary>Drops any parameters, so it can be matched against the MIME table.</summary>
        private static string BareMime(string mimeType)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
                return string.Empty;
            int semi = mimeType.IndexOf(';');
            // The result is trimmed after the cut, so surrounding spaces don't defeat the table
            // lookup.
            return (semi < 0 ? mimeType : mimeType.Substring(0, semi)).Trim();
        }

        /// <summary>
        /// The <c>.ext</c> suffix of a URL's file name with its query and fragment
        /// removed, or <c>null</c> when there is no usable suffix.
        /// </summary>
        private static string SuffixOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            string path = url;
            int cut = path.IndexOf('?');
            if (cut >= 0)
                path = path.Substring(0, cut);
            cut = path.IndexOf('#');
            if (cut >= 0)
                path = path.Substring(0, cut);

            int slash = path.LastIndexOf('/');
            if (slash >= 0)
                path = path.Substring(slash + 1);

            int dot = path.LastIndexOf('.');
            // A name with no dot, or one ending in a dot, has no usable suffix.
            if (dot < 0 || dot == path.Length - 1)
                return null;

            string extension = path.Substring(dot + 1);
            // A suffix longer than five characters, or one holding any non-alphanumeric character,
            // is not taken as an extension. "notes.final2024" and "a.x-y" both give null.
            if (extension.Length > 5)
                return null;
            foreach (char c in extension)
            {
                if (!char.IsLetterOrDigit(c))
                    return null;
            }
            // The suffix is lowercased, so ".PNG" and ".png" come out the same.
            return "." + extension.ToLowerInvariant();
        }
    }
}
