using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace LormeTor.UI.Controls
{
    /// <summary>
    /// A picker of <see cref="ThumbnailItem"/> cells, grouped under their section captions. Cells wrap to
    /// the control's width; the host only scrolls. A click selects a cell, a double-click activates it,
    /// and each cell carries the actions <see cref="ActionsFor"/> offers for it.
    ///
    /// Items arrive without pictures: <see cref="ImageNeeded"/> asks once per item, and the host sets the
    /// item's image and calls <see cref="Invalidate"/> when it arrives.
    /// </summary>
    internal sealed class ThumbnailGrid : Panel
    {
        private const int CellWidth = 104;
        private const int ImageHeight = 78;
        private const int CellPadding = 2;
        private const int Spacing = 6;

        /// <summary>Columns assumed before the control has a width.</summary>
        private const int DefaultColumns = 3;

        private readonly List<ThumbnailItem> _items = new List<ThumbnailItem>();
        private readonly List<(ThumbnailItem Item, Panel Cell, Drawable Picture)> _cells = new List<(ThumbnailItem, Panel, Drawable)>();
        private readonly Label _empty;
        private int _columns;

        public ThumbnailGrid()
        {
            _empty = new Label { TextColor = Theme.Muted, Font = Theme.CaptionFont(), Wrap = WrapMode.Word };
            SizeChanged += (_, _) =>
            {
                // Cells are rebuilt only when the column count changes, not on every resize.
                if (ColumnsForWidth() != _columns)
                {
                    Rebuild();
                }
            };
            Rebuild();
        }

        public bool ShowCaptions { get; set; }

        /// <summary>Shown in place of the cells while there are none.</summary>
        public string EmptyMessage
        {
            get => _empty.Text;
            set => _empty.Text = value;
        }

        /// <summary>The actions a cell offers, as the labels of its buttons. Unset, cells offer none.</summary>
        public Func<ThumbnailItem, IReadOnlyList<string>>? ActionsFor { get; set; }

        public ThumbnailItem? Selected { get; private set; }

        public event EventHandler? SelectionChanged;

        public event EventHandler<ThumbnailItem>? ItemClicked;

        public event EventHandler<ThumbnailItem>? ItemActivated;

        /// <summary>Raised when one of a cell's action buttons is pressed; the cell is selected first.</summary>
        public event EventHandler<ThumbnailAction>? ActionInvoked;

        /// <summary>Raised once for each item that arrives without an image.</summary>
        public event EventHandler<ThumbnailItem>? ImageNeeded;

        /// <summary>Replaces every cell. The selection is cleared; hosts that keep one select it again by key.</summary>
        public void SetItems(IEnumerable<ThumbnailItem> items)
        {
            _items.Clear();
            _items.AddRange(items);

            var hadSelection = Selected is not null;
            Selected = null;
            Rebuild();
            // Raised only when something was selected, so replacing items while nothing is
            // selected stays silent.
            if (hadSelection)
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }

            // Loops over a copy, so an ImageNeeded handler that calls SetItems again does not
            // change the list being enumerated.
            foreach (var item in _items.ToList())
            {
                if (item.Image is null && !item.Requested)
                {
                    // Marked before the event is raised. A re-entrant call, or a later SetItems
                    // that passes the same item again, does not ask for its image twice.
                    item.Requested = true;
                    ImageNeeded?.Invoke(this, item);
                }
            }
        }

        /// <summary>Selects the item with this key, or nothing when no item has it.</summary>
        public void SelectKey(string? key)
        {
            // Matching is ordinal, so case matters. A null key selects the first item whose Key is
            // also null.
            Select(_items.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Repaints the pictures, which is how an image that arrived after its cell was built is shown.
        /// Eto's own Invalidate repaints this control and not its children.
        /// </summary>
        public new void Invalidate()
        {
            foreach (var cell in _cells)
            {
                cell.Picture.Invalidate();
            }

            base.Invalidate();
        }

        private int ColumnsForWidth()
        {
            // Each cell takes CellWidth plus both paddings plus one Spacing, 114 in all. Adding
            // one Spacing to the width covers the last cell, which has no gap after it. A width of
            // 350 gives 356 / 114 = 3 columns; anything under 108 still gives 1.
            return Width <= 0 ? DefaultColumns : Math.Max(1, (Width + Spacing) / (CellWidth + (2 * CellPadding) + Spacing));
        }

        private void Select(ThumbnailItem? item)
        {
            // Selecting the current item again, or null when nothing is selected, raises nothing.
            if (ReferenceEquals(item, Selected))
            {
                return;
            }

            Selected = item;
            foreach (var cell in _cells)
            {
                cell.Cell.BackgroundColor = ReferenceEquals(cell.Item, item) ? Theme.Accent : Colors.Transparent;
            }

            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Rebuild()
        {
            // Only the cells of the current layout are kept, so Invalidate and the highlight loop
            // reach just the live pictures.
            _cells.Clear();
            // Remembered so SizeChanged can tell whether the width now gives a different column
            // count.
            _columns = ColumnsForWidth();

            if (_items.Count == 0)
            {
                Content = _empty;
                return;
            }

            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = Spacing,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            // Sections appear in the order they first occur, and each gathers all of its items,
            // even ones that are not adjacent in the list. A null section joins the empty one, and
            // a blank section gets no caption.
            foreach (var section in _items.GroupBy(item => item.Section ?? string.Empty))
            {
                if (!string.IsNullOrWhiteSpace(section.Key))
                {
                    layout.Items.Add(new Label { Text = section.Key, Font = Theme.SectionFont(), TextColor = Theme.Muted });
                }

                StackLayout? row = null;
                foreach (var item in section)
                {
                    // Starts a new row every _columns cells. Each section also starts on a fresh
                    // row, because row is reset per section.
                    if (row is null || row.Items.Count >= _columns)
                    {
                        row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = Spacing, VerticalContentAlignment = VerticalAlignment.Top };
                        layout.Items.Add(row);
                    }

                    row.Items.Add(BuildCell(item));
                }
            }

            Content = layout;
        }

        private Control BuildCell(ThumbnailItem item)
        {
            var picture = new Picture(item) { Size = new Size(CellWidth, ImageHeight), ToolTip = item.Caption };
            picture.MouseDown += (_, _) =>
            {
                Select(item);
                ItemClicked?.Invoke(this, item);
            };
            picture.MouseDoubleClick += (_, _) => ItemActivated?.Invoke(this, item);

            var column = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    picture,
                    // Kept when hidden, so the cell still says what it is to whoever walks the controls.
                    new Label { Text = item.Caption, Visible = ShowCaptions, Font = Theme.CaptionFont(), Wrap = WrapMode.Word, Width = CellWidth },
                },
            };

            // A null list from ActionsFor is treated like an empty one, giving a cell with no
            // buttons.
            var actions = ActionsFor?.Invoke(item) ?? Array.Empty<string>();
            if (actions.Count > 0)
            {
                var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 2 };
                foreach (var action in actions)
                {
                    var button = new Button { Text = action };
                    button.Click += (_, _) =>
                    {
                        Select(item);
                        ActionInvoked?.Invoke(this, new ThumbnailAction(item, action));
                    };
                    buttons.Items.Add(button);
                }

                column.Items.Add(buttons);
            }

            var cell = new Panel
            {
                Padding = new Padding(CellPadding),
                BackgroundColor = ReferenceEquals(item, Selected) ? Theme.Accent : Colors.Transparent,
                Content = column,
            };
            _cells.Add((item, cell, picture));
            return cell;
        }

        /// <summary>A cell's picture, drawn from its item each time, so a late image shows on the next paint.</summary>
        private sealed class Picture : Drawable
        {
            private readonly ThumbnailItem _item;

            public Picture(ThumbnailItem item)
            {
                _item = item;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                var bounds = new RectangleF(0, 0, Width, Height);
                g.FillRectangle(Theme.CanvasRaised, bounds);

                var image = _item.Image;
                // Nothing is drawn until an image with a positive size arrives, which also keeps
                // the scale below from dividing by zero.
                if (image is null || image.Width <= 0 || image.Height <= 0)
                {
                    return;
                }

                // The image is scaled to fit and centred, and small images are scaled up too. A
                // 208x104 image gets scale min(0.5, 0.75) = 0.5, drawn at 104x52 and 13 down from
                // the top.
                var scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
                var width = image.Width * scale;
                var height = image.Height * scale;
                g.DrawImage(image, new RectangleF((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height));
            }
        }
    }
}
