/*
 * Turns a tool's field definitions into the input payload for a job and into readable summaries.
 * The constructor flattens the parsed fields once and picks the first size, prompt and image
 * fields. BuildInputs walks every keyed field, asks BuildValue for a value by field type, and
 * omits nulls and blank strings. MissingRequiredLabels and DescribeSettings reuse these builders,
 * so checks and receipts follow what would be sent. Defaults come from each field's DefaultValue
 * and Display JSON, read by helpers that yield null or a fallback instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Models;

namespace LormeTor.Tools;

/// <summary>
/// Decides which tool inputs a Rhino run exposes, and builds the selections payload for a job
/// from the tool's field definitions.
/// </summary>
internal sealed class ToolInputPlan
{
    private readonly List<FieldNode> _fields;

    public ToolInputPlan(ToolDetail detail)
    {
        if (detail is null)
            throw new ArgumentNullException(nameof(detail));

        ToolId = detail.Id;
        ToolName = detail.Name;
        ToolFieldsHash = detail.ToolFieldsHash;
        _fields = NodeDefParser.FlattenFields(NodeDefParser.ParseFields(detail.Fields));

        // Only the first field of each kind is kept; with no WIDTH_HEIGHT field there are no
        // declared sizes, and MatchSize then returns null without calling BestMatch.
        SizeField = _fields.FirstOrDefault(f => f.Type == "WIDTH_HEIGHT");
        DeclaredSizes = SizeField is null ? [] : WidthHeightOptions.Parse(SizeField.Display);
        PromptField = _fields.FirstOrDefault(f => f.Type == "PROMPT");
        ImageField = _fields.FirstOrDefault(f => f.Type == "IMG" || f.Type == "IMGS");
    }

    public string ToolId { get; }
    public string ToolName { get; }
    public string ToolFieldsHash { get; }
    public IReadOnlyList<WidthHeightOption> DeclaredSizes { get; }
    public FieldNode? PromptField { get; }
    public FieldNode? ImageField { get; }
    public FieldNode? SizeField { get; }
    public bool ImageFieldIsList => ImageField?.Type == "IMGS";

    /// <summary>Required inputs of a type the Rhino host cannot supply.</summary>
    public IReadOnlyList<string> UnsupportedRequiredLabels =>
    [
        .. _fields.Where(f => f.Required && (f.Type == "VIDEO" || f.Type == "ASSET_3D")).Select(Describe),
    ];

    public WidthHeightOption? MatchSize(int sourceWidth, int sourceHeight) =>
        DeclaredSizes.Count == 0 ? null : WidthHeightOptions.BestMatch(DeclaredSizes, sourceWidth, sourceHeight);

    /// <summary>Required inputs that the built payload leaves unset, for a pre-POST completeness check.</summary>
    public IReadOnlyList<string> MissingRequiredLabels(ToolInputRequest request)
    {
        // Builds the full payload and reports required keyed fields absent from it, so a required
        // field whose value comes out null or blank counts as missing; fields with no key are
        // never reported.
        var built = BuildInputs(request);
        return [.. _fields
            .Where(f => f.Required && !string.IsNullOrWhiteSpace(f.FieldKey))
            .Where(f => !built.ContainsKey(f.FieldKey))
            .Select(Describe)];
    }

    public IDictionary<string, object?> BuildInputs(ToolInputRequest request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        var inputs = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var field in _fields)
        {
            if (string.IsNullOrWhiteSpace(field.FieldKey))
                continue;
            var value = BuildValue(field, request);
            if (value is null || value is string text && string.IsNullOrWhiteSpace(text))
                continue; // omit: the job run applies the tool's own default
            // The indexer overwrites, so if two fields share a key, the later one in flattened
            // order wins.
            inputs[field.FieldKey] = value;
        }
        return inputs;
    }

    /// <summary>Human-readable settings rows for the receipt / Outputs tab.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> DescribeSettings(ToolInputRequest request)
    {
        var rows = new List<KeyValuePair<string, string>> { new("Tool", ToolName) };
        if (PromptField is not null && !string.IsNullOrWhiteSpace(request.Prompt))
            rows.Add(new(Describe(PromptField), request.Prompt!));
        var option = SizeSent(request);
        // The size row uses the option BuildSize would send, falling back to the captured size
        // only when nothing was requested and the tool declares no sizes.
        var actualSize = option is not null
            ? (option.Width, option.Height)
            : request.CaptureSize;
        if (actualSize is not null)
            rows.Add(new("Output size", $"{actualSize.Value.Width} x {actualSize.Value.Height}"));
        var seedField = _fields.FirstOrDefault(f => f.Type == "SEED");
        // With a SEED field the row shows what BuildSeed would send, including a fixed default
        // seed; without one the requested seed is shown as is. A null seed reads as Random.
        var seed = seedField is null ? request.Seed : BuildSeed(seedField, request.Seed) as long?;
        rows.Add(new("Seed", seed?.ToString(CultureInfo.InvariantCulture) ?? "Random"));
        return rows;
    }

    /// <summary>
    /// HEADER, HTML, VIDEO and ASSET_3D yield null and so never reach the payload; the prompt uses
    /// the request's text, else the field default.
    /// </summary>
    private object? BuildValue(FieldNode field, ToolInputRequest request) => field.Type switch
    {
        "HEADER" or "HTML" or "VIDEO" or "ASSET_3D" => null,
        "PROMPT" => BuildPrompt(field, request.Prompt ?? ReadScalarText(field.DefaultValue)),
        "NEG_PROMPT" => ReadScalarText(field.DefaultValue),
        "NUM" => BuildNumeric(field),
        "SEED" => BuildSeed(field, request.Seed),
        "BOOLEAN" => field.DefaultValue.ValueKind == JsonValueKind.True,
        "SINGLE_SELECT" or "MODEL_SINGLE_SELECT" => BuildSingleSelect(field),
        "MULTI_SELECT" => BuildMultiSelect(field),
        "SLIDER" or "STEPS" or "CFG" or "UPSCALE_FACTOR_SLIDER" => BuildSlider(field),
        "WIDTH_HEIGHT" => BuildSize(field, request),
        "IMGS" or "IMG" => BuildImages(field, request),
        _ => ReadScalarText(field.DefaultValue), // exotic UI types: pass the author's value through
    };

    /// <summary>
    /// Blank text yields null so the field is omitted; with noMagic set in the display the text
    /// goes as a bare string, otherwise it is wrapped in an object.
    /// </summary>
    private static object? BuildPrompt(FieldNode field, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (ReadDisplayBool(field.Display, "noMagic"))
            return text;
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["value"] = text,
            ["magicMode"] = "OFF", // deterministic: no server-side prompt rewriting
        };
    }

    private static object? BuildNumeric(FieldNode field)
    {
        var min = ReadDisplayDouble(field.Display, "min");
        var step = ReadDisplayDouble(field.Display, "step") ?? 1.0;
        // A step within 0.0001 of a whole number makes the value an integer: a default of 2.6 with
        // step 1 is sent as 3, while step 0.5 keeps 2.6 as a double. With no default the value
        // falls back to min, then 0.
        var integral = Math.Abs(step - Math.Round(step)) < 0.0001;
        var value = ReadScalarDouble(field.DefaultValue) ?? min ?? 0.0;
        return integral ? (long)Math.Round(value) : value;
    }

    private static object? BuildSeed(FieldNode field, long? requested)
    {
        // Any non-negative requested seed, 0 included, wins; a negative or null request falls
        // through to the field default.
        if (requested is >= 0)
            return requested.Value;
        var fromDefault = ReadScalarDouble(field.DefaultValue);
        // The cast truncates, so a default of 42.9 becomes 42, unlike the rounding in BuildNumeric
        // and BuildSlider.
        return fromDefault is >= 0 ? (long)fromDefault.Value : null; // fixed default seed, or omit for random
    }

    private static object? BuildSingleSelect(FieldNode field)
    {
        var options = FieldOptions.Parse(field.Display);
        var current = ReadScalarText(field.DefaultValue);
        // With no parsed options the default passes unchecked; otherwise a default matching no
        // option value, compared ordinally, is replaced by the first option.
        if (options.Count == 0)
            return current;
        return options.Any(o => string.Equals(o.Value, current, StringComparison.Ordinal))
            ? current
            : options[0].Value;
    }

    private static object? BuildMultiSelect(FieldNode field)
    {
        var selected = ReadStringArray(field.DefaultValue);
        if (selected.Count == 0)
            return null;
        var options = FieldOptions.Parse(field.Display);
        if (options.Count == 0)
            return selected.Select(s => (object?)s).ToList();
        // Result order follows the options list, not the default array, and defaults naming no
        // option are dropped.
        var filtered = options.Where(o => selected.Contains(o.Value)).Select(o => (object?)o.Value).ToList();
        return filtered.Count == 0 ? null : filtered; // empty selection: omit, let the tool default apply
    }

    private static object? BuildSlider(FieldNode field)
    {
        var min = ReadDisplayDouble(field.Display, "min") ?? 0.0;
        // Missing bounds default to 0 to 60 with step 1 for STEPS and 0 to 20 with step 0.1
        // otherwise; with no default the midpoint is used, for example 10 for a 0 to 20 slider or
        // 30 for STEPS.
        var max = ReadDisplayDouble(field.Display, "max") ?? (field.Type == "STEPS" ? 60.0 : 20.0);
        var step = ReadDisplayDouble(field.Display, "step")
            ?? (field.Type == "STEPS" ? 1.0 : 0.1);
        var value = ReadScalarDouble(field.DefaultValue) ?? (min + (max - min) / 2.0);
        // STEPS or a step of 1 sends a rounded integer; anything else is rounded to two decimals,
        // so 7.456 becomes 7.46.
        var integral = field.Type is "STEPS" || Math.Abs(step - 1.0) < 0.0001;
        return integral ? (long)Math.Round(value) : Math.Round(value, 2);
    }

    /// <summary>The declared size a run sends: the one asked for, else the tool's first.</summary>
    private WidthHeightOption? SizeSent(ToolInputRequest request) =>
        request.Size ?? (DeclaredSizes.Count > 0 ? DeclaredSizes[0] : null);

    private object? BuildSize(FieldNode field, ToolInputRequest request)
    {
        var option = SizeSent(request);
        // A select format of value sends the option's own value, or null with no option; the wh
        // format sends a width and height object from the option or, failing that, the captured
        // size.
        if (string.Equals(ReadDisplaySelectFormat(field.Display), "value", StringComparison.Ordinal))
            return option?.Value;
        var actual = option is not null ? (option.Width, option.Height) : request.CaptureSize;
        if (actual is null)
            return null;
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["width"] = actual.Value.Width,
            ["height"] = actual.Value.Height,
        };
    }

    private static object? BuildImages(FieldNode field, ToolInputRequest request)
    {
        if (request.Images.Count == 0)
            return null;
        // An IMGS field gets a new list of all images, an IMG field only the first.
        return field.Type == "IMGS"
            ? request.Images.ToList()
            : request.Images[0];
    }

    private static string Describe(FieldNode field) =>
        string.IsNullOrWhiteSpace(field.Label) ? field.Type : field.Label;

    private static bool ReadDisplayBool(JsonElement display, string property) =>
        display.ValueKind == JsonValueKind.Object
        && display.TryGetProperty(property, out var element)
        && element.ValueKind == JsonValueKind.True;

    private static double? ReadDisplayDouble(JsonElement display, string property)
    {
        if (display.ValueKind != JsonValueKind.Object || !display.TryGetProperty(property, out var element))
            return null;
        return element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var value)
            ? value
            : null;
    }

    private static string ReadDisplaySelectFormat(JsonElement display)
    {
        if (display.ValueKind != JsonValueKind.Object
            || !display.TryGetProperty("select", out var select)
            || select.ValueKind != JsonValueKind.Object
            || !select.TryGetProperty("format", out var format)
            || format.ValueKind != JsonValueKind.String)
        {
            return "wh";
        }
        return format.GetString() ?? "wh";
    }

    /// <summary>
    /// Strings, numbers and booleans become text, numbers keeping their raw JSON form; an object
    /// yields its string value property; anything else, including an absent default, becomes empty.
    /// </summary>
    private static string ReadScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Object =>
            value.TryGetProperty("value", out var inner) && inner.ValueKind == JsonValueKind.String
                ? inner.GetString() ?? string.Empty
                : string.Empty,
        _ => string.Empty,
    };

    private static double? ReadScalarDouble(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        // Numeric strings are parsed with the invariant culture, so "1.5" reads as 1.5 whatever
        // the machine locale.
        if (value.ValueKind == JsonValueKind.String
            && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }
        return null;
    }

    private static HashSet<string> ReadStringArray(JsonElement value)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Non-array defaults and non-string items are ignored, and duplicates collapse in the set.
        if (value.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
                result.Add(item.GetString() ?? string.Empty);
        }
        return result;
    }
}
