using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Models;
using LormeTor.Tools;

namespace LormeTor.UI.Controls;

/// <summary>
/// Image inputs for a tool field, one <see cref="ImageSlot"/> per image. The widget is
/// driven by the field's type and display flags, not by its name.
/// </summary>
internal sealed class ImageFieldView : Panel
{
    private const int SlotWidth = 66;
    private const int SlotHeight = 50;
    private const int SlotSpacing = 4;
    private const int AddButtonWidth = 30;

    public FieldNode Field { get; }
    public bool IsPrimary { get; }
    public bool IsList { get; }

    /// <summary>Most images a list field holds.</summary>
    public int MaxSlots { get; set; } = 11;

    /// <summary>Host for the section header, so the caller decides where it sits.</summary>
    public Panel HeaderHost { get; }

    public event EventHandler<ImageSourceRequest>? SourceRequested;

    public event EventHandler? Changed;

    /// <summary>Raised when the user asks to capture the current view into this field.</summary>
    public event EventHandler? CaptureRequested;

    /// <summary>Raised when the user asks to see an image full size.</summary>
    public event EventHandler<InputImage>? ViewRequested;

    private readonly StackLayout _slotRows;
    private readonly StackLayout _strengthList;
    private readonly StackLayout _root;
    private readonly List<InputImage?> _images = new();
    private readonly bool _hasStrength;
    private int _columns = DefaultColumns;

    /// <summary>Columns assumed before the panel has a width.</summary>
    private const int DefaultColumns = 3;

    /// <summary>The primary field shows one image large.</summary>
    private const int PrimarySlotHeight = 200;

    public ImageFieldView(FieldNode field, bool isPrimary)
    {
        Field = field;
        IsPrimary = isPrimary;
        // The comparison is ordinal and case-sensitive, so only exactly "IMGS" makes a list. Every
        // other type is a single-image field.
        IsList = string.Equals(field.Type, "IMGS", StringComparison.Ordinal);
        // A missing or non-object Display reads as false, so the strength notice is simply not
        // shown.
        _hasStrength = ReadBool(field.Display, "hasStrength");

        HeaderHost = new Panel();
        _slotRows = new StackLayout { Orientation = Orientation.Vertical, Spacing = SlotSpacing, HorizontalContentAlignment = HorizontalAlignment.Left };
        // Slots are rebuilt only when the column count changes. Resizing within the same count
        // keeps the existing slot controls.
        SizeChanged += (_, _) =>
        {
            var columns = ColumnsForWidth(Width);
            if (columns == _columns)
            {
                return;
            }
            _columns = columns;
            RebuildSlots();
        };
        _strengthList = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, HorizontalContentAlignment = HorizontalAlignment.Left };

        var capture = new Button { Text = "Capture", ToolTip = "Take the current view into this field." };
        capture.Click += (_, _) => CaptureRequested?.Invoke(this, EventArgs.Empty);

        var library = new Button { Text = "Library...", ToolTip = "Use a past generation result." };
        library.Click += (_, _) => SourceRequested?.Invoke(this, ImageSourceRequest.Library);
        var upload = new Button { Text = "Uploads...", ToolTip = "Use one of your uploads." };
        upload.Click += (_, _) => SourceRequested?.Invoke(this, ImageSourceRequest.Uploads);
        var file = new Button { Text = "File...", ToolTip = "Use an image from this machine." };
        file.Click += (_, _) => SourceRequested?.Invoke(this, ImageSourceRequest.Disk);
        _root = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Items = { HeaderHost, _slotRows, new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, Items = { new StackLayoutItem(capture, true), new StackLayoutItem(library, true), new StackLayoutItem(upload, true), new StackLayoutItem(file, true) } }, _strengthList },
        };

        Content = _root;

        // A single-image field always shows its one slot.
        if (!IsList)
        {
            // This keeps _images non-empty for single fields, which the _images[0] write in Add
            // relies on.
            _images.Add(null);
        }

        RebuildSlots();
    }

    /// <summary>
    /// Empty (null) slots are skipped, so this can be shorter than the slot count. A new list is
    /// built on every read.
    /// </summary>
    public IReadOnlyList<InputImage> Images
    {
        get
        {
            var result = new List<InputImage>();
            foreach (var image in _images)
            {
                if (image is not null)
                {
                    result.Add(image);
                }
            }
            return result;
        }
    }

    public bool IsEmpty => Images.Count == 0;

    /// <summary>Fills the next empty slot, or the single slot for a non-list field.</summary>
    public void Add(InputImage image)
    {
        // An empty slot is filled before the list grows. For a single field, that slot is index 0.
        for (var index = 0; index < _images.Count; index++)
        {
            if (_images[index] is null)
            {
                _images[index] = image;
                RebuildSlots();
                Changed?.Invoke(this, EventArgs.Empty);
                return;
            }
        }

        // Reached only when no slot is empty. A single field replaces its image. A full list
        // ignores the image, but still rebuilds and raises Changed.
        if (!IsList)
        {
            _images[0] = image;
        }
        else if (_images.Count < MaxSlots)
        {
            _images.Add(image);
        }

        RebuildSlots();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The image the field holds in its first slot right now, or null when it is empty.
    /// </summary>
    public InputImage? PrimaryImage => _images.Count > 0 ? _images[0] : null;

    /// <summary>Empties the field; a single-image field keeps its one empty slot.</summary>
    public void Clear()
    {
        _images.Clear();
        if (!IsList)
        {
            _images.Add(null);
        }

        RebuildSlots();
    }

    /// <summary>Slots that fit one row at the panel's current width.</summary>
    private int ColumnsForWidth(int width) =>
        ImageRowLayout.ColumnsFor(width, SlotWidth, SlotSpacing, AddButtonWidth, IsList);

    /// <summary>
    /// Rebuilds the slot rows to match the panel width, wrapping slots onto new rows.
    /// The [+] button goes at the end of the last row.
    ///
    /// A primary field shows one image large; lists keep the thumbnail row.
    /// </summary>
    private void RebuildSlots()
    {
        _slotRows.Items.Clear();
        _strengthList.Items.Clear();

        // Columns are recomputed here too, so rebuilds triggered by Add, Clear or a drop also
        // follow the current width.
        _columns = ColumnsForWidth(Width);
        var row = NewSlotRow();
        _slotRows.Items.Add(row);
        var inRow = 0;

        // Starts a new row once the current one holds _columns items. It captures row and inRow
        // from the enclosing method.
        void PlaceInRow(Control control, bool expand)
        {
            if (inRow >= _columns)
            {
                row = NewSlotRow();
                _slotRows.Items.Add(row);
                inRow = 0;
            }
            row.Items.Add(new StackLayoutItem(control, expand));
            inRow++;
        }

        // Only a primary single-image field gets the tall slot. A primary list keeps thumbnail
        // height.
        var slotHeight = IsPrimary && !IsList ? PrimarySlotHeight : SlotHeight;

        for (var index = 0; index < _images.Count; index++)
        {
            // Copied because the for-loop variable is shared across iterations. Without the copy,
            // every handler would see the final index.
            var currentIndex = index;
            var image = _images[index];
            var slot = new ImageSlot
            {
                Height = slotHeight,
                // List slots keep their thumbnail width. Other slots fill the panel
                // (-1 is Eto's unset).
                Width = IsList ? SlotWidth : -1,
                Image = image?.Preview,
                Caption = image is null ? string.Empty : SlotCaption(image),
                ShowRemove = image is not null,
                ShowView = image is not null,
                EmptyText = IsPrimary
                    ? "Capture a view, or add an image"
                    : "Empty",
            };
            slot.ViewRequested += (_, _) =>
            {
                // The bound check is needed because a handler can fire on a slot drawn before the
                // list shrank.
                var current = currentIndex < _images.Count ? _images[currentIndex] : null;
                if (current is not null)
                {
                    ViewRequested?.Invoke(this, current);
                }
            };
            slot.RemoveRequested += (_, _) =>
            {
                if (IsList)
                {
                    // Removing from a list shifts later images down. A single field keeps its slot
                    // and only empties it.
                    _images.RemoveAt(currentIndex);
                }
                else
                {
                    _images[currentIndex] = null;
                }
                RebuildSlots();
                Changed?.Invoke(this, EventArgs.Empty);
            };
            slot.FilesDropped += (_, paths) =>
            {
                // Only the first path that loads is used. Files that fail to load are skipped, and
                // even if none load the field still rebuilds and raises Changed.
                foreach (var path in paths)
                {
                    try
                    {
                        var dropped = InputImage.FromFile(path);
                        // If the list shrank after this slot was drawn, the dropped image is
                        // appended instead.
                        if (currentIndex < _images.Count)
                        {
                            _images[currentIndex] = dropped;
                        }
                        else
                        {
                            _images.Add(dropped);
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        // Not every dropped file is an image; skip non-images silently.
                    }
                }
                RebuildSlots();
                Changed?.Invoke(this, EventArgs.Empty);
            };

            // List slots keep their fixed width. A single slot stretches across its row.
            PlaceInRow(slot, expand: !IsList);

            // The strength notice is shown once, against the first image.
            if (_hasStrength && image is not null && currentIndex == 0)
            {
                _strengthList.Items.Add(StrengthNotice());
            }
        }

        // The add button goes at the end of the current row.
        if (IsList && _images.Count < MaxSlots)
        {
            var add = new Button
            {
                Text = "+",
                Width = AddButtonWidth,
                Height = SlotHeight,
                ToolTip = "Add another image",
            };
            add.Click += (_, _) => ShowSourceMenu(add);
            // Added directly rather than through PlaceInRow, so the button never starts a row of
            // its own.
            row.Items.Add(add);
        }
    }

    private static StackLayout NewSlotRow() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = SlotSpacing,
        VerticalContentAlignment = VerticalAlignment.Top,
    };

    private void ShowSourceMenu(Control anchor)
    {
        var menu = new ContextMenu();
        (string Label, ImageSourceRequest Source)[] order =
        {
            ("Capture the view", ImageSourceRequest.Capture),
            ("From library...", ImageSourceRequest.Library),
            ("From uploads...", ImageSourceRequest.Uploads),
            ("From file...", ImageSourceRequest.Disk),
        };
        foreach (var (label, source) in order)
        {
            var item = new ButtonMenuItem { Text = label };
            // source is a fresh foreach variable on each pass, so each item raises its own source.
            item.Click += (_, _) => SourceRequested?.Invoke(this, source);
            menu.Items.Add(item);
        }
        menu.Show(anchor);
    }

    private static Control StrengthNotice()
    {
        return new Label
        {
            Text = "Strength uses this tool's default. It is not adjustable from the plugin yet.",
            TextColor = Theme.Muted,
            Font = SystemFonts.Default(7.5f),
            Wrap = WrapMode.Word,
        };
    }

    private static string SlotCaption(InputImage image)
    {
        // Zero or negative dimensions show the label alone. Otherwise the caption reads like
        // "Label (512x384)".
        if (image.Width <= 0 || image.Height <= 0)
        {
            return image.Label;
        }

        return $"{image.Label} ({image.Width}x{image.Height})";
    }

    /// <summary>
    /// Only a JSON true counts. The string "true" or the number 1 reads as false.
    /// </summary>
    private static bool ReadBool(JsonElement display, string property) =>
        display.ValueKind == JsonValueKind.Object
        && display.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.True;
}
