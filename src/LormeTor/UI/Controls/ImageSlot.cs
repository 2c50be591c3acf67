/*
 * Draws one image slot: a preview scaled to fit, or centred empty text, with a caption strip and
 * remove and view buttons painted over a filled slot. Pointer moves track hover over those two
 * buttons for highlighting, and a press goes to whichever button it lands on, otherwise to
 * Clicked. Dragging files over the slot highlights its border, and a drop passes the local file
 * paths to FilesDropped. The slot never changes its own image or flags, so the owner must set
 * Image, Caption and the Show flags in response to these events.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace LormeTor.UI.Controls;

/// <summary>
/// One image, drawn. Filled slots show a preview, empty slots show their empty text; both
/// accept dropped files and carry remove and view affordances when they hold something.
/// </summary>
internal sealed class ImageSlot : Drawable
{
    /// <summary>
    /// Side of the square remove button in pixels; ViewBounds also uses it to place the view button
    /// to its left.
    /// </summary>
    private const int RemoveButtonSize = 15;

    public string EmptyText { get; set; } = "Drop an image, or capture a viewport";
    public string Caption { get; set; } = string.Empty;
    public bool ShowRemove { get; set; } = true;
    public bool ShowView { get; set; } = true;

    public event EventHandler? RemoveRequested;
    public event EventHandler? Clicked;
    public event EventHandler? ViewRequested;
    public event EventHandler<IReadOnlyList<string>>? FilesDropped;

    private Bitmap? _image;
    public Bitmap? Image
    {
        get => _image;
        // Setting the image repaints the slot straight away.
        set
        {
            _image = value;
            Invalidate();
        }
    }

    public bool IsEmpty => _image is null;

    /// <summary>
    /// These flags only pick colours in OnPaint; each handler that changes one calls Invalidate so
    /// the new colour shows.
    /// </summary>
    private bool _hoverRemove;
    private bool _hoverView;
    private bool _dragOver;

    public ImageSlot()
    {
        // Without AllowDrop the drag events wired below are not raised.
        AllowDrop = true;
        BackgroundColor = Theme.Canvas;

        MouseMove += OnMouseMove;
        MouseLeave += (_, _) =>
        {
            _hoverRemove = false;
            _hoverView = false;
            Invalidate();
        };
        MouseDown += OnMouseDown;
        DragEnter += (_, e) =>
        {
            _dragOver = true;
            // Setting Copy on enter and on each DragOver signals that a drop will be accepted.
            e.Effects = DragEffects.Copy;
            Invalidate();
        };
        DragOver += (_, e) => e.Effects = DragEffects.Copy;
        DragLeave += (_, _) =>
        {
            _dragOver = false;
            Invalidate();
        };
        DragDrop += OnDragDrop;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var bounds = new RectangleF(0, 0, Width, Height);
        g.FillRectangle(Theme.Canvas, bounds);

        using var captionFont = Theme.CaptionFont();

        if (_image is not null)
        {
            // FitInside keeps the aspect ratio, so a wide image leaves bands above and below and a
            // tall one leaves bands at the sides.
            g.DrawImage(_image, FitInside(_image.Size, bounds));
        }
        else
        {
            g.FillRectangle(Theme.CanvasRaised, bounds);
            var text = EmptyText;
            var measured = g.MeasureString(captionFont, text);
            // Math.Max keeps text wider than the slot starting 2 px in rather than past the left
            // edge; the vertical centring has no such clamp.
            g.DrawText(captionFont, Theme.OnCanvasMuted, Math.Max(2, (Width - measured.Width) / 2), (Height - measured.Height) / 2, text);
        }

        if (!string.IsNullOrEmpty(Caption) && _image is not null)
        {
            // Captions that sit on a photo need a dark wash for legibility.
            var strip = new RectangleF(0, Height - 14, Width, 14);
            g.FillRectangle(Color.FromArgb(0, 0, 0, 176), strip);
            g.DrawText(captionFont, Theme.OnCanvas, 4, strip.Y + 1, Caption);
        }

        // Both buttons are drawn only over an image, matching the same conditions in OnMouseMove
        // and OnMouseDown, so an empty slot has no hidden hit areas.
        if (ShowRemove && _image is not null)
        {
            var remove = RemoveBounds();
            g.FillRectangle(_hoverRemove ? Theme.Accent : Color.FromArgb(0, 0, 0, 176), remove);
            using var pen = new Pen(Theme.OnCanvas, 1.4f);
            g.DrawLine(pen, remove.X + 4, remove.Y + 4, remove.Right - 4, remove.Bottom - 4);
            g.DrawLine(pen, remove.Right - 4, remove.Y + 4, remove.X + 4, remove.Bottom - 4);
        }

        if (ShowView && _image is not null)
        {
            // A small magnifier, sitting left of the remove affordance.
            var view = ViewBounds();
            g.FillRectangle(_hoverView ? Theme.Accent : Color.FromArgb(0, 0, 0, 176), view);
            using var lens = new Pen(Theme.OnCanvas, 1.3f);
            var circle = new RectangleF(view.X + 3.5f, view.Y + 3.5f, 6.5f, 6.5f);
            g.DrawEllipse(lens, circle);
            g.DrawLine(lens, circle.Right - 1, circle.Bottom - 1, view.Right - 3.5f, view.Bottom - 3.5f);
        }

        var border = _dragOver ? Theme.Accent : Theme.Rule;
        using var frame = new Pen(border, _dragOver ? 2 : 1);
        // The half-pixel offset puts a 1 px pen on whole pixels, so the frame draws crisp.
        g.DrawRectangle(frame, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1));
    }

    private RectangleF RemoveBounds() => new(Width - RemoveButtonSize - 3, 3, RemoveButtonSize, RemoveButtonSize);

    private RectangleF ViewBounds()
    {
        // With Width 66 and the remove button shown, left is 66 - 15 - 3 - 18 - 3 = 27, so the
        // view box spans 27 to 42 and the remove box 48 to 63; without it, left is 45.
        var left = ShowRemove ? Width - RemoveButtonSize - 3 - 18 - 3 : Width - 18 - 3;
        return new RectangleF(left, 3, 15, 15);
    }

    private static RectangleF FitInside(Size image, RectangleF target)
    {
        if (image.Width <= 0 || image.Height <= 0)
        {
            return target;
        }
        // For a 200x100 image in a 66x50 slot, scale is min(0.33, 0.5) = 0.33, giving 66x33 placed
        // at y = (50 - 33) / 2 = 8.5.
        var scale = Math.Min(target.Width / image.Width, target.Height / image.Height);
        var width = image.Width * scale;
        var height = image.Height * scale;
        return new RectangleF(target.X + (target.Width - width) / 2, target.Y + (target.Height - height) / 2, width, height);
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        var inRemove = ShowRemove && _image is not null && RemoveBounds().Contains(e.Location);
        var inView = ShowView && _image is not null && ViewBounds().Contains(e.Location);
        // A repaint happens only when a hover flag actually flips, not on every move.
        if (inRemove != _hoverRemove || inView != _hoverView)
        {
            _hoverRemove = inRemove;
            _hoverView = inView;
            Invalidate();
        }
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        if (ShowRemove && _image is not null && RemoveBounds().Contains(e.Location))
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (ShowView && _image is not null && ViewBounds().Contains(e.Location))
        {
            ViewRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        Clicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        _dragOver = false;
        Invalidate();
        // Drops with no URIs, or with only non-file URIs, raise nothing.
        var uris = e.Data.Uris;
        if (uris is null)
        {
            return;
        }
        var paths = new List<string>();
        foreach (var uri in uris)
        {
            if (uri.IsFile)
            {
                paths.Add(uri.LocalPath);
            }
        }
        if (paths.Count > 0)
        {
            FilesDropped?.Invoke(this, paths);
        }
    }
}
