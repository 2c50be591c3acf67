/*
 * Builds an Eto form for one tool from its parsed field tree, turning each field into a control
 * and recording a binding for it. A binding holds four delegates for the field: read, empty-check,
 * write-back and describe. Build clears and refills the binding list and the image-field list, and
 * everything that validates, describes, collects, snapshots or restores walks those lists
 * afterwards. The output size is the main shared state. The constructor derives DeclaredSizes from
 * the first WIDTH_HEIGHT field, and BuildWidthHeight stores the picker, checkbox and readout
 * refresher. SetCaptureSize and ClearCaptureSize update the viewport size, and ResolveOutputSize
 * picks a size and moves the picker while its change events are suppressed. Every user edit raises
 * Changed, and CollectValues turns the current state into a dictionary keyed by fieldKey.
 */
using System.Globalization;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Models;
using LormeTor.UI.Controls;

namespace LormeTor.UI;

/// <summary>
/// The hand-built Eto page for one tool. Each control is registered against the
/// field's <c>fieldKey</c> so the form can collect and package the values to send.
/// The full widget set is in <see cref="BuildField"/>.
/// </summary>
internal sealed class ToolForm
{
    /// <summary>Groups nest visually to this depth.</summary>
    private const int MaxGroupBoxDepth = 1;

    /// <summary>Indentation applied to a nested child inside its group.</summary>
    private const int NestedIndent = 8;

    /// <summary>
    /// Parsed once in the constructor; each Build walks the same top-level nodes in order.
    /// </summary>
    private readonly List<FieldNode> _tree;
    /// <summary>
    /// One entry per bound control, in build order, added only through Bind. Image fields get an
    /// entry too, but its read returns null, so their values come from _imageFields in
    /// CollectValues and Snapshot.
    /// </summary>
    private readonly List<FieldBinding> _bindings = new();
    /// <summary>
    /// Filled in form order during Build. The first view added is constructed with true, which is
    /// what PrimaryImageField returns.
    /// </summary>
    private readonly List<ImageFieldView> _imageFields = new();
    /// <summary>
    /// Null until a WIDTH_HEIGHT field is built. SelectedSize then finds no key and falls back to
    /// the first declared size.
    /// </summary>
    private DropDown? _sizePicker;
    /// <summary>
    /// Null before Build, which makes MatchCapture report true, so ResolveOutputSize matches the
    /// viewport even with no form shown.
    /// </summary>
    private CheckBox? _matchCapture;
    /// <summary>
    /// The readout refresher from BuildWidthHeight, kept so SetCaptureSize and ClearCaptureSize can
    /// update the label text without touching the checkbox.
    /// </summary>
    private Action? _syncSizeReadout;

    private FieldNode? _sizeField;
    /// <summary>
    /// Set by SetCaptureSize. It is shown in the readout and is the fallback size in BuildSizeValue
    /// when no sizes are declared.
    /// </summary>
    private (int w, int h)? _captureSize;
    /// <summary>
    /// True only while ResolveOutputSize moves the picker itself, so the picker handler raises
    /// neither Changed nor OutputSizeChanged for that programmatic change.
    /// </summary>
    private bool _suppressSizeEvents;

    public ToolForm(ToolDetail detail)
    {
        Detail = detail;
        // Parsing happens here rather than in Build, so DeclaredSizes and ResolveOutputSize are
        // usable before any control exists.
        _tree = NodeDefParser.ParseFields(detail.Fields);

        var flattened = NodeDefParser.FlattenFields(_tree);
        // Only the first WIDTH_HEIGHT anywhere in the flattened tree supplies DeclaredSizes; a
        // second such field would show the same sizes.
        _sizeField = flattened.FirstOrDefault(f => f.Type == "WIDTH_HEIGHT");
        DeclaredSizes = _sizeField is null
            ? new List<WidthHeightOption>()
            : WidthHeightOptions.Parse(_sizeField.Display);
    }

    public ToolDetail Detail { get; }
    /// <summary>
    /// Raised by every editable control's change handler with empty args, so listeners must re-read
    /// the whole form rather than learn which field changed.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Fires when an option tile in a grid needs its thumbnail. The item's
    /// <c>ImageUrl</c> says where the picture comes from.
    /// </summary>
    public event EventHandler<ThumbnailItem>? ThumbnailNeeded;

    /// <summary>
    /// Fires when the user picks a different size on a <c>WIDTH_HEIGHT</c> picker
    /// or toggles Match the viewport. It is not fired by <see cref="SetCaptureSize"/>
    /// or by <see cref="ResolveOutputSize"/>.
    /// </summary>
    public event EventHandler? OutputSizeChanged;

    /// <summary>
    /// The sizes the tool declares itself, straight off its <c>WIDTH_HEIGHT</c>
    /// field. Empty when the tool has none.
    /// </summary>
    public IReadOnlyList<WidthHeightOption> DeclaredSizes { get; }

    /// <summary>Every image input on this tool, in the order they appear on the form.</summary>
    public IReadOnlyList<ImageFieldView> ImageFields => _imageFields;

    /// <summary>The first image input on this tool, or null when it takes just text.</summary>
    public ImageFieldView? PrimaryImageField => _imageFields.Count > 0 ? _imageFields[0] : null;

    /// <summary>Whether to pick the closest declared size to the viewport, or to honour the dropdown.</summary>
    public bool MatchCapture => _matchCapture?.Checked ?? true;

    public Control Build()
    {
        // Clearing first means a repeated Build drops the bindings of the earlier controls, so
        // only the newest controls are read, validated or restored.
        _bindings.Clear();
        _imageFields.Clear();

        var root = NewColumn(7);
        foreach (var node in _tree)
        {
            var control = BuildNode(node, depth: 0);
            // Nodes that build to null, such as groups left with no typed children, are skipped
            // rather than added as empty items.
            if (control is not null) root.Items.Add(control);
        }
        return root;
    }

    /// <summary>
    /// Recursive. depth is 0 for top-level nodes and grows by one per group level. For example, a
    /// labelled top-level group becomes a GroupBox, while a labelled group inside it is built at
    /// depth 1 and becomes a bold label over an indented panel.
    /// </summary>
    private Control? BuildNode(FieldNode node, int depth)
    {
        if (!node.IsGroup) return BuildField(node);

        // Children without a type are dropped; a header/html child counts as content.
        var children = node.Children
            .Where(c => c.IsGroup || !string.IsNullOrWhiteSpace(c.Type))
            .ToList();
        // Returning null lets the parent drop the group entirely. The count is taken before
        // children are built, so a child group that later builds to null still counts here.
        if (children.Count == 0) return null;

        var content = NewColumn(6);
        if (!string.IsNullOrWhiteSpace(node.Subheader))
            content.Items.Add(Subheader(node.Subheader!));

        foreach (var child in children)
        {
            var control = BuildNode(child, depth + 1);
            if (control is not null) content.Items.Add(control);
        }

        // A group with a single child needs no frame.
        if (children.Count == 1 && !children[0].IsGroup)
            return content;

        // With MaxGroupBoxDepth at 1, only depth 0 qualifies, so at most one level of frames
        // appears.
        if (depth < MaxGroupBoxDepth && !string.IsNullOrWhiteSpace(node.Label))
        {
            return new GroupBox
            {
                Text = node.Label,
                Content = new Panel { Padding = new Padding(6), Content = content },
            };
        }

        // Deeper groups, and unlabeled ones, become an indented header instead of a frame.
        var column = NewColumn(4);
        if (!string.IsNullOrWhiteSpace(node.Label))
        {
            column.Items.Add(new Label
            {
                Text = node.Label,
                Font = SystemFonts.Bold(8.5f),
            });
        }
        column.Items.Add(new Panel
        {
            Padding = new Padding(NestedIndent, 0, 0, 0),
            Content = content,
        });
        return column;
    }

    private Control? BuildField(FieldNode field)
    {
        // Type names are matched exactly and case-sensitively. HEADER, HTML, VIDEO and ASSET_3D
        // build display-only controls with no binding, so they never show up in collected values,
        // validation or snapshots.
        switch (field.Type)
        {
            case "HEADER":
                return BuildHeader(field);
            case "HTML":
                // Stripped to plain text: the plugin has no web view to render it in.
                return Subheader(StripTags(ReadDisplayString(field.Display, "content")));

            case "PROMPT":
            case "NEG_PROMPT":
                return BuildPrompt(field);

            case "TEXT":
                return BuildTextBox(field);

            case "TEXT_AREA":
                return BuildTextArea(field);

            case "NUM":
                return BuildNumeric(field);

            case "SEED":
                return BuildSeed(field);

            case "BOOLEAN":
                return BuildBoolean(field);

            case "SINGLE_SELECT":
            case "MODEL_SINGLE_SELECT":
                return BuildSingleSelect(field);

            case "MULTI_SELECT":
                return BuildMultiSelect(field);

            case "SLIDER":
            case "CFG":
            case "UPSCALE_FACTOR_SLIDER":
            case "STEPS":
                return BuildSlider(field);

            case "WIDTH_HEIGHT":
                return BuildWidthHeight(field);

            case "IMGS":
            case "IMG":
                return BuildImageField(field);

            case "VIDEO":
            case "ASSET_3D":
                // Shown rather than skipped, so a tool never silently lacks an input.
                return BuildUnsupported(field);

            default:
                // Unknown or future type: a plain text box keeps the value entryable.
                return BuildTextBox(field);
        }
    }

    private Control BuildHeader(FieldNode field)
    {
        // Holds a bold title and the display's subheader; either part is omitted when blank, so an
        // empty header yields an empty column.
        var stack = NewColumn(2);
        if (!string.IsNullOrWhiteSpace(field.Label))
        {
            stack.Items.Add(new Label
            {
                Text = field.Label,
                Font = SystemFonts.Bold(8.5f),
            });
        }

        var subheader = ReadDisplayString(field.Display, "subheader");
        if (!string.IsNullOrWhiteSpace(subheader))
            stack.Items.Add(Subheader(subheader));

        return stack;
    }

    private Control BuildPrompt(FieldNode field)
    {
        // Negative prompts get a shorter box (44 against 66) and never get the mode picker below.
        var isNegative = field.Type == "NEG_PROMPT";
        var box = new TextArea
        {
            Height = isNegative ? 44 : 66,
            Text = ReadScalarText(field.DefaultValue),
            Wrap = true,
        };

        var stack = NewColumn(3);
        // The Negative prompt fallback applies only to a NEG_PROMPT with a blank label; other
        // blank prompts fall back to the type name through FieldLabel.
        var label = FieldLabel(field, isNegative && string.IsNullOrWhiteSpace(field.Label) ? "Negative prompt" : null);
        stack.Items.Add(label);
        stack.Items.Add(box);

        DropDown? magic = null;
        // Only a JSON true for noMagic hides the picker; a missing property, false or a string
        // keeps it.
        var showsMagic = !isNegative && !ReadDisplayBool(field.Display, "noMagic");
        if (showsMagic)
        {
            magic = new DropDown();
            magic.Items.Add("Off", "OFF");
            magic.Items.Add("Auto", "AUTO");
            magic.Items.Add("On", "ON");
            // Every new form starts at OFF regardless of the field's default value.
            magic.SelectedKey = "OFF";
            magic.SelectedIndexChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

            // Magic prompt rides in the value's object form, so both parts are
            // collected as one field.
            stack.Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = "Magic mode", TextColor = Theme.Muted, Width = 74 },
                    new StackLayoutItem(magic, expand: true),
                },
            });
        }

        box.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        // With the picker shown, read returns a dictionary, which CollectValues never drops as
        // blank, so an empty prompt still sends its value and mode. isEmpty checks the text alone,
        // so required-field validation ignores the mode.
        Bind(field, label,
            read: () => showsMagic
                ? new Dictionary<string, object?>
                {
                    ["value"] = box.Text,
                    ["magicMode"] = magic!.SelectedKey,
                }
                : box.Text,
            isEmpty: () => string.IsNullOrWhiteSpace(box.Text),
            write: value =>
            {
                // Restore accepts both forms: plain text, or the object form above.
                string text;
                // For example, writing a dictionary with value cat and magicMode AUTO sets the
                // text to cat and selects AUTO. A dictionary without value, or any other type,
                // leaves the current text.
                if (value is string str) text = str;
                else if (value is IDictionary<string, object?> dict
                         && dict.TryGetValue("value", out var inner))
                {
                    // A non-string inner value clears the box rather than keeping the old text.
                    text = inner as string ?? string.Empty;
                    if (magic is not null && dict.TryGetValue("magicMode", out var mode) && mode is string key)
                        magic.SelectedKey = key;
                }
                else text = box.Text;
                box.Text = text;
            },
            describe: () => box.Text);
        return stack;
    }

    private Control BuildTextBox(FieldNode field)
    {
        // The value is always read as the raw string. write accepts any object through ToString,
        // and null clears the box.
        var box = new TextBox { Text = ReadScalarText(field.DefaultValue) };
        box.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        var label = FieldLabel(field);
        Bind(field, label, () => box.Text, () => string.IsNullOrWhiteSpace(box.Text),
             v => box.Text = v?.ToString() ?? string.Empty);
        return Stack(label, box);
    }

    private Control BuildTextArea(FieldNode field)
    {
        var box = new TextArea
        {
            Height = 62,
            Text = ReadScalarText(field.DefaultValue),
            Wrap = true,
        };
        box.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        var label = FieldLabel(field);
        Bind(field, label, () => box.Text, () => string.IsNullOrWhiteSpace(box.Text),
             v => box.Text = v?.ToString() ?? string.Empty);
        return Stack(label, box);
    }

    private Control BuildNumeric(FieldNode field)
    {
        // Missing bounds open the range to the whole double range. A bound given as a JSON string
        // is ignored, because ReadDisplayDouble accepts only numbers.
        var min = ReadDisplayDouble(field.Display, "min") ?? double.MinValue;
        var max = ReadDisplayDouble(field.Display, "max") ?? double.MaxValue;
        var step = ReadDisplayDouble(field.Display, "step") ?? 1;
        // Steps within 0.0001 of a whole number, such as 1 or 5, count as whole: zero decimal
        // places, and the value is read as a long. A step of 0.25 shows two places and reads as a
        // double.
        var isWhole = Math.Abs(step - Math.Round(step)) < 0.0001;

        var stepper = new NumericStepper
        {
            MinValue = min,
            MaxValue = max,
            Increment = step,
            DecimalPlaces = isWhole ? 0 : 2,
            Value = ReadScalarDouble(field.DefaultValue)
                    ?? (min > double.MinValue ? min : 0),
        };
        stepper.ValueChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        var label = FieldLabel(field);
        Bind(field, label,
            read: () => isWhole ? (object)(long)Math.Round(stepper.Value) : stepper.Value,
            isEmpty: () => false,
            write: v =>
            {
                // Values TryToDouble cannot convert leave the stepper unchanged.
                if (TryToDouble(v, out var number)) stepper.Value = number;
            });
        return Stack(label, stepper);
    }

    private Control BuildSeed(FieldNode field)
    {
        // A seed is either blank (random each run) or a real number, so the field is
        // a text box with a randomize button rather than a plain stepper: a stepper
        // would offer no way to say "any seed at all".
        var box = new TextBox { PlaceholderText = "Random" };
        // Negative or missing defaults leave the box blank, which shows the placeholder. A
        // fractional default is truncated by the long cast, so 42.7 shows 42.
        if (ReadScalarDouble(field.DefaultValue) is { } seed && seed >= 0)
            box.Text = ((long)seed).ToString(CultureInfo.InvariantCulture);

        var randomize = new Button { Text = "Randomize" };
        randomize.ToolTip = "Clear the seed so each run gets a fresh one.";
        randomize.Click += (_, _) =>
        {
            box.Text = string.Empty;
            Changed?.Invoke(this, EventArgs.Empty);
        };

        box.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        var label = FieldLabel(field);
        Bind(field, label,
            read: () =>
            {
                // Blank, negative or non-integer text reads as null, so CollectValues omits the
                // key and Apply leaves the target's seed alone. For example, 123 gives 123L, while
                // -5 and 1e3 give null because NumberStyles.Integer rejects an exponent.
                if (!long.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed)
                    || seed < 0)
                    return null;
                return seed;
            },
            isEmpty: () => false,
            write: v =>
            {
                var text = v?.ToString();
                // Only text that parses as a non-negative integer is kept; anything else clears
                // the box back to random.
                box.Text = long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed) && seed >= 0
                    ? text
                    : string.Empty;
            },
            describe: () => string.IsNullOrWhiteSpace(box.Text) ? "Random" : box.Text);

        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { new StackLayoutItem(box, expand: true), randomize },
        };
        return Stack(label, row);
    }

    private Control BuildBoolean(FieldNode field)
    {
        var check = new CheckBox
        {
            Text = string.IsNullOrWhiteSpace(field.Label) ? field.Type : field.Label,
            Checked = field.DefaultValue.ValueKind == JsonValueKind.True,
        };
        check.CheckedChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        // A checkbox carries its own caption, so the label lives inside the control.
        Bind(field, label: null,
             read: () => check.Checked ?? false,
             isEmpty: () => false,
             write: v => check.Checked = v is bool b && b,
             describe: () => check.Checked == true ? "Yes" : "No");
        return check;
    }

    private Control BuildSingleSelect(FieldNode field)
    {
        var options = FieldOptions.Parse(field.Display);
        // With no parsable options, the field degrades to a free text box.
        if (options.Count == 0) return BuildTextBox(field);

        var label = FieldLabel(field);
        // A blank default selects the first option in each of the three presentations below.
        var current = ReadScalarText(field.DefaultValue);
        // Tried in the order image, radio, text. The first key holding a JSON object wins, and
        // anything else means text.
        var presentation = SelectPresentation(field.Display);

        if (presentation == "image")
        {
            // Thumbnails beat a row of radio buttons once the options carry images.
            var grid = BuildImageOptionGrid(field, options, current, label);
            // When the image style is requested but no option has a URL, presentation stays image
            // and so falls through past the radio check to the dropdown.
            if (grid is not null) return grid;
        }

        // Radio buttons are used only for up to four options; a fifth option turns a radio
        // presentation into a dropdown.
        if (presentation == "radio" && options.Count <= 4)
        {
            var radios = new RadioButtonList { Orientation = Orientation.Vertical };
            foreach (var option in options) radios.Items.Add(option.Text, option.Value);
            radios.SelectedKey = string.IsNullOrWhiteSpace(current) ? options[0].Value : current;
            radios.SelectedIndexChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

            Bind(field, label,
                read: () => radios.SelectedKey,
                isEmpty: () => string.IsNullOrEmpty(radios.SelectedKey),
                write: v => radios.SelectedKey = v?.ToString(),
                describe: () => radios.SelectedValue?.ToString());
            return Stack(label, radios);
        }

        var picker = new DropDown();
        foreach (var option in options) picker.Items.Add(option.Text, option.Value);
        picker.SelectedKey = string.IsNullOrWhiteSpace(current) ? options[0].Value : current;
        picker.SelectedIndexChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        Bind(field, label,
            read: () => picker.SelectedKey,
            isEmpty: () => string.IsNullOrEmpty(picker.SelectedKey),
            write: v => picker.SelectedKey = v?.ToString(),
            describe: () => picker.SelectedValue?.ToString());
        return Stack(label, picker);
    }

    /// <summary>
    /// Options carrying image tiles, shown as a thumbnail grid. Null when no option
    /// declares an image URL.
    /// </summary>
    private Control? BuildImageOptionGrid(
        FieldNode field, IReadOnlyList<FieldOption> options, string? current, Label label)
    {
        // URLs come from display.image.options keyed by option value; no URLs at all means the
        // caller falls back to other presentations.
        var urls = ReadImageOptionUrls(field.Display);
        if (urls.Count == 0) return null;

        var grid = new ThumbnailGrid
        {
            ShowCaptions = true,
            EmptyMessage = "No options.",
        };
        // Options without a URL still get a tile, with a null ImageUrl.
        grid.SetItems(
            options.Select(option => new ThumbnailItem(
                option.Value, string.Empty, option.Text, option.Value)
            {
                ImageUrl = urls.TryGetValue(option.Value, out var url) ? url : null,
            }));
        grid.SelectKey(string.IsNullOrWhiteSpace(current) ? options[0].Value : current);

        // The grid's image requests are forwarded unchanged; fetching thumbnails is left to
        // whoever handles ThumbnailNeeded.
        grid.ImageNeeded += (_, item) => ThumbnailNeeded?.Invoke(this, item);
        grid.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        grid.ItemActivated += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        Bind(field, label,
            read: () => grid.Selected?.Tag as string,
            isEmpty: () => grid.Selected is null,
            write: v => grid.SelectKey(v?.ToString()),
            describe: () => grid.Selected?.Caption);

        // A grid of tiles needs height to be usable, but not an unbounded one when
        // a tool declares a long list, hence the fixed-height scroll area.
        return Stack(label, new Scrollable
        {
            Content = grid,
            Height = 150,
            ExpandContentWidth = true,
            Border = BorderType.Line,
        });
    }

    private Control BuildMultiSelect(FieldNode field)
    {
        var options = FieldOptions.Parse(field.Display);
        // No options means a plain text box, as for single select.
        if (options.Count == 0) return BuildTextBox(field);

        var boxes = new List<CheckBox>();
        var list = NewColumn(1);
        // The default must be a JSON array of strings; other items, or a non-array default, leave
        // everything unchecked.
        var current = ReadStringArray(field.DefaultValue);

        foreach (var option in options)
        {
            var box = new CheckBox { Text = option.Text, Checked = current.Contains(option.Value) };
            box.CheckedChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
            // The option value rides on Tag, which read and write use to map boxes to values.
            box.Tag = option.Value;
            boxes.Add(box);
            list.Items.Add(box);
        }

        var label = FieldLabel(field);
        Bind(field, label,
            read: () => boxes.Where(b => b.Checked == true).Select(b => b.Tag!).ToList(),
            isEmpty: () => !boxes.Any(b => b.Checked == true),
            write: value =>
            {
                // A string does not qualify here, because IEnumerable of char is not covariant to
                // object, so writing a single string changes nothing. A List of strings or objects
                // does qualify.
                if (value is not IEnumerable<object?> enumerable) return;
                var wanted = new HashSet<string>(
                    enumerable.Select(v => v?.ToString() ?? string.Empty),
                    StringComparer.Ordinal);
                foreach (var box in boxes) box.Checked = wanted.Contains(box.Tag as string ?? string.Empty);
            },
            describe: () => string.Join(", ", boxes.Where(b => b.Checked == true).Select(b => b.Text)));
        return Stack(label, new Scrollable
        {
            Content = list,
            Height = Math.Min(140, 22 * Math.Max(1, options.Count)),
            ExpandContentWidth = true,
            Border = BorderType.Line,
        });
    }

    private Control BuildSlider(FieldNode field)
    {
        // Defaults are 0 to 60 in steps of 1 for STEPS, else 0 to 20 in steps of 0.1.
        var min = ReadDisplayDouble(field.Display, "min") ?? 0;
        var max = ReadDisplayDouble(field.Display, "max") ?? (field.Type == "STEPS" ? 60 : 20);
        var step = ReadDisplayDouble(field.Display, "step")
                   ?? (field.Type == "STEPS" ? 1 : 0.1);
        // Unlike BuildNumeric, only a step of exactly 1 (or the STEPS type) counts as whole, so a
        // step of 2 is treated as fractional.
        var isWhole = field.Type == "STEPS" || Math.Abs(step - 1) < 0.0001;

        var slider = new LabeledSlider(
            min, max, step,
            ReadScalarDouble(field.DefaultValue) ?? (min + (max - min) / 2),
            isWhole);
        slider.ValueChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

        var label = FieldLabel(field);
        Bind(field, label,
            read: () => slider.WireValue,
            isEmpty: () => false,
            write: v => { if (TryToDouble(v, out var number)) slider.Value = number; },
            describe: () => slider.WireValue.ToString());
        return Stack(label, slider);
    }

    private Control BuildWidthHeight(FieldNode field)
    {
        // The picker is filled from DeclaredSizes, which the constructor parsed from the first
        // WIDTH_HEIGHT field, not necessarily this field's own display.
        _sizeField = field;
        var picker = new DropDown();
        foreach (var size in DeclaredSizes)
            picker.Items.Add(size.DisplayText, size.Value);
        if (DeclaredSizes.Count > 0) picker.SelectedIndex = 0;

        var match = new CheckBox
        {
            Text = "Match the viewport",
            Checked = DeclaredSizes.Count > 0,
            ToolTip = "Pick the closest output size to the viewport's own shape.",
        };
        var readout = new Label
        {
            TextColor = Theme.Muted,
            Font = SystemFonts.Default(7.5f),
            Wrap = WrapMode.Word,
        };

        void UpdateReadout()
        {
            // The picker is disabled while matching, since ResolveOutputSize then chooses the size
            // itself.
            picker.Enabled = match.Checked != true;
            readout.Text = match.Checked == true
                ? _captureSize is { } cap
                    ? $"Output follows the viewport: {cap.w} x {cap.h}."
                    : "Output follows the viewport's shape."
                : "Changing this recaptures the viewport at the new shape.";
        }

        picker.SelectedIndexChanged += (_, _) =>
        {
            // Skips notifications during ResolveOutputSize's own picker update, so resolving a
            // size never triggers another resolve.
            if (_suppressSizeEvents) return;
            Changed?.Invoke(this, EventArgs.Empty);
            OutputSizeChanged?.Invoke(this, EventArgs.Empty);
        };
        match.CheckedChanged += (_, _) =>
        {
            // The readout updates before the suppression check, so it stays accurate even when
            // notifications are skipped.
            UpdateReadout();
            if (_suppressSizeEvents) return;
            Changed?.Invoke(this, EventArgs.Empty);
            OutputSizeChanged?.Invoke(this, EventArgs.Empty);
        };

        _sizePicker = picker;
        _matchCapture = match;
        // Stored so SetCaptureSize and ClearCaptureSize can refresh this readout later.
        _syncSizeReadout = UpdateReadout;
        UpdateReadout();

        var label = FieldLabel(field, "Output size");
        Bind(field, label,
             read: () => BuildSizeValue(field),
             isEmpty: () => false,
             write: _ => { },
             describe: () => SelectedSize() is { } size ? $"{size.w} x {size.h}" : null);

        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { new StackLayoutItem(picker, expand: true), match },
        };
        return Stack(label, new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 3,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { row, readout },
        });
    }

    private Control BuildImageField(FieldNode field)
    {
        // Only the first image view built gets true, which is what makes it PrimaryImageField.
        var view = new ImageFieldView(field, _imageFields.Count == 0);
        if (ReadDisplayDouble(field.Display, "maxImages") is { } max)
            view.MaxSlots = Math.Max(1, (int)max);
        view.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _imageFields.Add(view);

        var label = FieldLabel(field, field.Type == "IMGS" ? "Images" : "Image input");
        Bind(field, label,
            read: () => null,
            isEmpty: () => view.IsEmpty,
            write: _ => { },
            describe: () => null);

        return new GroupBox
        {
            Text = string.IsNullOrWhiteSpace(field.Label) ? "Image input" : field.Label,
            Content = new Panel { Padding = new Padding(6), Content = view },
        };
    }

    private Control BuildUnsupported(FieldNode field)
    {
        // Anything else routed here, which is only ASSET_3D in BuildField, is described as a 3D
        // asset.
        var feature = field.Type == "VIDEO" ? "Video input" : "3D asset input";
        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label
                {
                    // The disabled label gives the field its place on the form; no binding is
                    // registered, so it is never collected or validated.
                    Text = string.IsNullOrWhiteSpace(field.Label) ? feature : field.Label,
                    Enabled = false,
                },
                new Label
                {
                    Text = $"{feature} is not supported in the Rhino plugin yet.",
                    TextColor = Theme.Muted,
                    Font = SystemFonts.Default(7.5f),
                    Wrap = WrapMode.Word,
                },
            },
        };
    }

    /// <summary>
    /// Record the size of the viewport about to be captured, for the output-size
    /// field and for <see cref="ResolveOutputSize"/>.
    /// </summary>
    public void SetCaptureSize(int width, int height)
    {
        // Refreshes the readout only if a size field was built; no events are raised.
        _captureSize = (width, height);
        _syncSizeReadout?.Invoke();
    }

    /// <summary>Forget the capture size.</summary>
    public void ClearCaptureSize()
    {
        _captureSize = null;
        _syncSizeReadout?.Invoke();
    }

    /// <summary>
    /// The size to render at for the current settings: the matched size when
    /// <see cref="MatchCapture"/> is on, otherwise whatever the picker selected.
    /// </summary>
    public (int w, int h)? ResolveOutputSize(int viewportWidth, int viewportHeight)
    {
        // No declared sizes means null, whatever the viewport size.
        if (DeclaredSizes.Count == 0) return null;

        if (MatchCapture)
        {
            // The viewport dimensions are used only here; when matching is off they are ignored.
            var best = WidthHeightOptions.BestMatch(DeclaredSizes, viewportWidth, viewportHeight);
            if (best is not null)
            {
                // Keep the picker showing which output was chosen.
                _suppressSizeEvents = true;
                // finally resets the flag even if setting the key throws, so later user changes
                // still notify.
                try
                {
                    if (_sizePicker is not null) _sizePicker.SelectedKey = best.Value;
                }
                finally
                {
                    _suppressSizeEvents = false;
                }
                // If BestMatch finds nothing, or matching is off, the picker's current size is
                // returned instead.
                return (best.Width, best.Height);
            }
        }

        return SelectedSize();
    }

    /// <summary>The size the picker holds right now, ignoring <see cref="MatchCapture"/>.</summary>
    public (int w, int h)? SelectedSize()
    {
        // With declared sizes this never returns null: an unbuilt picker, a null key or an unknown
        // key all fall back to the first declared size.
        if (DeclaredSizes.Count == 0) return null;
        var key = _sizePicker?.SelectedKey;
        var match = DeclaredSizes.FirstOrDefault(o => string.Equals(o.Value, key, StringComparison.Ordinal))
                    ?? DeclaredSizes[0];
        return (match.Width, match.Height);
    }

    /// <summary>
    /// Lists the required fields whose isEmpty returns true, labelled by their label or else their
    /// type. Numeric, seed, boolean, slider and size bindings always report non-empty, so they
    /// never appear here.
    /// </summary>
    public IReadOnlyList<string> MissingRequiredLabels() =>
        _bindings.Where(b => b.Field.Required && b.IsEmpty())
                 .Select(b => string.IsNullOrWhiteSpace(b.Field.Label) ? b.Field.Type : b.Field.Label)
                 .ToList();

    /// <summary>
    /// Tint required-but-empty labels with the warning colour and mark them as required.
    /// </summary>
    public void ApplyValidationStyling()
    {
        foreach (var binding in _bindings)
        {
            // Checkbox bindings carry no label, so a required boolean gets no styling.
            if (binding.Label is null) continue;
            var empty = binding.Field.Required && binding.IsEmpty();
            binding.Label.TextColor = empty ? Theme.Warning : SystemColors.ControlText;
            // The text is rebuilt from BaseLabelText, so repeated calls never stack the required
            // suffix.
            binding.Label.Text = empty
                ? binding.BaseLabelText + " (required)"
                : binding.BaseLabelText;
        }
    }

    /// <summary>Labelled, human-readable settings.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> DescribeSettings()
    {
        var entries = new List<KeyValuePair<string, string>>();
        foreach (var binding in _bindings)
        {
            // BaseLabelText is the label as first built, including fallbacks such as Output size;
            // the field's own label is used only when that is blank.
            var labelText = string.IsNullOrWhiteSpace(binding.BaseLabelText)
                ? binding.Field.Label
                : binding.BaseLabelText;
            if (string.IsNullOrWhiteSpace(labelText)) continue;
            var value = binding.Describe();
            // Fields with nothing to describe are omitted, such as image fields, a size field
            // without declared sizes and an empty text box.
            if (string.IsNullOrWhiteSpace(value)) continue;
            entries.Add(new KeyValuePair<string, string>(labelText, value));
        }
        return entries;
    }

    /// <summary>
    /// Collect every field's current value, keyed by its <c>fieldKey</c>, ready to
    /// ship to the server as the run's settings.
    /// </summary>
    public IDictionary<string, object?> CollectValues(List<GenerateFile>? files)
    {
        // Fields are visited in build order, so when two fields share a fieldKey the later one's
        // value wins.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var binding in _bindings)
        {
            if (string.IsNullOrWhiteSpace(binding.Field.FieldKey)) continue;
            var value = binding.Read();
            if (value is null) continue;
            // Whitespace-only strings are dropped, but empty lists and dictionary-form prompts are
            // kept.
            if (value is string s && string.IsNullOrWhiteSpace(s)) continue;
            values[binding.Field.FieldKey] = value;
        }

        foreach (var imageField in _imageFields)
        {
            var key = imageField.Field.FieldKey;
            if (string.IsNullOrWhiteSpace(key)) continue;

            var images = imageField.Images;
            if (images.Count == 0) continue;

            // IsList fields send a descriptor for every image; otherwise only the first image is
            // sent, even when more were added. The files list is passed to each BuildDescriptor
            // call.
            values[key] = imageField.IsList
                ? images.Select(i => i.BuildDescriptor(files)).ToList()
                : images[0].BuildDescriptor(files);
        }

        return values;
    }

    /// <summary>Capture what the user has entered, so it can be put back with <see cref="Apply"/>.</summary>
    public FormSnapshot Snapshot()
    {
        var snapshot = new FormSnapshot();
        foreach (var binding in _bindings)
        {
            if (string.IsNullOrWhiteSpace(binding.Field.FieldKey)) continue;
            // Stores read values as they are, including null for a blank seed or an image field.
            // Apply later skips those nulls.
            snapshot.Scalars[binding.Field.FieldKey] = binding.Read();
        }
        foreach (var imageField in _imageFields)
        {
            if (string.IsNullOrWhiteSpace(imageField.Field.FieldKey)) continue;
            // ToList copies the view's current images into a new list, so later adds to the view
            // do not change the snapshot's list.
            snapshot.Images[imageField.Field.FieldKey] = imageField.Images.ToList();
        }
        return snapshot;
    }

    /// <summary>
    /// Put a snapshot back, skipping fields the snapshot has no value for, so a
    /// switch keeps whatever input the two tools share.
    /// </summary>
    public void Apply(FormSnapshot snapshot)
    {
        foreach (var binding in _bindings)
        {
            // Bind allows a null write, although every builder here passes one.
            if (binding.Write is null) continue;
            if (!snapshot.Scalars.TryGetValue(binding.Field.FieldKey, out var value)) continue;
            if (value is null) continue;
            // Each value goes through the control's own write, which converts or ignores it. For
            // example, a long seed becomes text, and a non-numeric value leaves a slider
            // unchanged.
            try { binding.Write(value); }
            catch (Exception) { /* a value the new control cannot show is just skipped */ }
        }

        foreach (var imageField in _imageFields)
        {
            if (!snapshot.Images.TryGetValue(imageField.Field.FieldKey, out var images)) continue;
            // Images are added on top of whatever the view already holds; nothing is cleared
            // first.
            foreach (var image in images) imageField.Add(image);
        }
    }

    // ---------------------------------------------------------- binding helpers

    private void Bind(
        FieldNode field,
        Label? label,
        Func<object?> read,
        Func<bool> isEmpty,
        Action<object?>? write,
        Func<string?>? describe = null)
    {
        // The label is captured now; FieldBinding records its text as BaseLabelText for later
        // validation styling.
        _bindings.Add(new FieldBinding(field, label, read, isEmpty, write, describe));
    }

    private static StackLayout NewColumn(int spacing) => new()
    {
        Orientation = Orientation.Vertical,
        Spacing = spacing,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };

    private static Control Stack(Control label, Control control) => new StackLayout
    {
        Orientation = Orientation.Vertical,
        Spacing = 2,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { label, control },
    };

    /// <summary>
    /// The caption comes from the field label, else the fallback, else the type name.
    /// </summary>
    private static Label FieldLabel(FieldNode field, string? fallback = null) => new()
    {
        Text = !string.IsNullOrWhiteSpace(field.Label) ? field.Label : (fallback ?? field.Type),
    };

    private static Label Subheader(string text) => new()
    {
        Text = text,
        TextColor = Theme.Subheader,
        Font = SystemFonts.Default(7.5f),
        Wrap = WrapMode.Word,
    };

    /// <summary>
    /// Build the <c>WIDTH_HEIGHT</c> value the server expects: the size object form,
    /// or the size's value string when the field's <c>display.select.format</c> is
    /// <c>"value"</c> rather than the default width/height pair.
    /// </summary>
    private object? BuildSizeValue(FieldNode field)
    {
        // SelectedSize wins whenever sizes are declared; the capture size is used only when none
        // are. For example, with no sizes and a capture of 1200 x 800, the field sends width 1200
        // and height 800.
        var size = SelectedSize() ?? _captureSize;
        if (size is null) return null;

        var format = ReadDisplaySelectFormat(field.Display);
        if (string.Equals(format, "value", StringComparison.Ordinal))
            return _sizePicker?.SelectedKey;

        return new Dictionary<string, object?>
        {
            ["width"] = size.Value.w,
            ["height"] = size.Value.h,
        };
    }

    private static string SelectPresentation(JsonElement display)
    {
        if (display.ValueKind != JsonValueKind.Object) return "text";
        foreach (var style in new[] { "image", "radio", "text" })
        {
            if (display.TryGetProperty(style, out var proposed)
                && proposed.ValueKind == JsonValueKind.Object)
                return style;
        }
        return "text";
    }

    private static Dictionary<string, string> ReadImageOptionUrls(JsonElement display)
    {
        var urls = new Dictionary<string, string>(StringComparer.Ordinal);
        if (display.ValueKind != JsonValueKind.Object) return urls;
        if (!display.TryGetProperty("image", out var image)
            || image.ValueKind != JsonValueKind.Object
            || !image.TryGetProperty("options", out var options)
            || options.ValueKind != JsonValueKind.Array)
            return urls;

        foreach (var option in options.EnumerateArray())
        {
            if (option.ValueKind != JsonValueKind.Object) continue;
            if (!option.TryGetProperty("value", out var value)
                || value.ValueKind != JsonValueKind.String) continue;
            if (!option.TryGetProperty("imageUrl", out var imageUrl)
                || imageUrl.ValueKind != JsonValueKind.String) continue;
            // Entries lacking a string value or string imageUrl are skipped; a repeated value
            // keeps the last URL.
            urls[value.GetString() ?? string.Empty] = imageUrl.GetString() ?? string.Empty;
        }
        return urls;
    }

    private static string ReadDisplaySelectFormat(JsonElement display)
    {
        // Any missing or malformed step along display.select.format yields the default wh, which
        // selects the width/height object.
        if (display.ValueKind != JsonValueKind.Object) return "wh";
        if (!display.TryGetProperty("select", out var select) || select.ValueKind != JsonValueKind.Object)
            return "wh";
        if (!select.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.String)
            return "wh";
        return format.GetString() ?? "wh";
    }

    private static bool ReadDisplayBool(JsonElement display, string property)
    {
        return display.ValueKind == JsonValueKind.Object
               && display.TryGetProperty(property, out var value)
               && value.ValueKind == JsonValueKind.True;
    }

    private static double? ReadDisplayDouble(JsonElement display, string property)
    {
        if (display.ValueKind != JsonValueKind.Object) return null;
        if (!display.TryGetProperty(property, out var value)) return null;
        // Only JSON numbers count. A numeric string such as "5" reads as null here, unlike in
        // ReadScalarDouble.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : null;
    }

    private static string ReadDisplayString(JsonElement display, string property)
    {
        if (display.ValueKind != JsonValueKind.Object) return string.Empty;
        if (!display.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
            return string.Empty;
        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// A scalar field's text form. The wire format is either a bare scalar or an
    /// object carrying the scalar under <c>value</c> (the prompt case), so both are
    /// accepted.
    /// </summary>
    private static string ReadScalarText(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Object => value.TryGetProperty("value", out var inner)
                                    && inner.ValueKind == JsonValueKind.String
                ? inner.GetString() ?? string.Empty
                : string.Empty,
            _ => string.Empty,
        };
    }

    private static double? ReadScalarDouble(JsonElement value)
    {
        // Accepts JSON numbers and invariant-culture numeric strings, so "2.5" gives 2.5 and "2,5"
        // gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String
            && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            return number;
        return null;
    }

    private static HashSet<string> ReadStringArray(JsonElement value)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (value.ValueKind != JsonValueKind.Array) return set;
        foreach (var item in value.EnumerateArray())
        {
            // Non-string items are ignored, and duplicates collapse under ordinal comparison.
            if (item.ValueKind == JsonValueKind.String) set.Add(item.GetString() ?? string.Empty);
        }
        return set;
    }

    private static bool TryToDouble(object? value, out double result)
    {
        // Covers the boxed number types the read delegates produce and numeric strings. Anything
        // else, including decimal, returns false, so the write that called it changes nothing.
        switch (value)
        {
            case double d: result = d; return true;
            case float f: result = f; return true;
            case long l: result = l; return true;
            case int i: result = i; return true;
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                result = parsed; return true;
            default: result = 0; return false;
        }
    }

    /// <summary>
    /// Drops everything from a &lt; to the next &gt;, brackets included, and keeps entities as
    /// written. For example, "&lt;b&gt;Hi&lt;/b&gt; there" gives "Hi there". A stray &gt; outside a
    /// tag is dropped too.
    /// </summary>
    private static string StripTags(string html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var result = new System.Text.StringBuilder(html.Length);
        var inTag = false;
        foreach (var ch in html)
        {
            if (ch == '<') { inTag = true; continue; }
            if (ch == '>') { inTag = false; continue; }
            if (!inTag) result.Append(ch);
        }
        return result.ToString().Trim();
    }

    /// <summary>One bound control: how to read it, check it, and write it back.</summary>
    private sealed class FieldBinding
    {
        /// <summary>
        /// Optional; when absent, Describe falls back to the read value's string form.
        /// </summary>
        private readonly Func<string?>? _describe;

        public FieldBinding(
            FieldNode field,
            Label? label,
            Func<object?> read,
            Func<bool> isEmpty,
            Action<object?>? write,
            Func<string?>? describe)
        {
            Field = field;
            Label = label;
            // Recorded once, before any validation styling, so ApplyValidationStyling can add or
            // remove the required suffix from a stable base.
            BaseLabelText = label?.Text ?? string.Empty;
            Read = read;
            IsEmpty = isEmpty;
            Write = write;
            _describe = describe;
        }

        public FieldNode Field { get; }
        public Label? Label { get; }
        public string BaseLabelText { get; }
        public Func<object?> Read { get; }
        public Func<bool> IsEmpty { get; }
        public Action<object?>? Write { get; }

        /// <summary>
        /// The fallback formats the raw read value, so a fractional number shows in the current
        /// culture and a dictionary shows its type name.
        /// </summary>
        public string? Describe() => _describe is not null ? _describe() : Read()?.ToString();
    }
}
