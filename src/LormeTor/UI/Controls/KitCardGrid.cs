/*
 * Lays kits out as equal-width cards in as many columns as fit the control's width, then sets its
 * own Height to the rows' total so a surrounding scroller can scroll it. Layout fills a list of
 * card rectangles that painting, hover tracking and click hit-testing all read, so those
 * rectangles stay index-aligned with the kit list. When no kits are set, SkeletonCount plain
 * rectangles are laid out instead; they are painted but never hit. Clicking a card raises
 * KitActivated with its kit.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Api;

namespace LormeTor.UI.Controls;

/// <summary>
/// The kit gallery, drawn as a grid of cards.
///
/// Cards size to the control's width; the host only scrolls. While kits are loading,
/// <see cref="SkeletonCount"/> placeholder cards hold the layout so nothing shifts
/// when names arrive.
/// </summary>
internal sealed class KitCardGrid : Drawable
{
    private const float EdgePadding = 6;
    private const float Gap = 10;
    private const float CardHeight = 74;
    private const float MinCardWidth = 168;
    private const float TextInset = 10;

    public event EventHandler<Kit>? KitActivated;

    private readonly List<Kit> _kits = new();
    /// <summary>
    /// Entry i is the rectangle of card i; it holds placeholder rectangles instead when _kits is
    /// empty and SkeletonCount is above zero.
    /// </summary>
    private readonly List<RectangleF> _bounds = new();

    /// <summary>
    /// -1 means no card is under the pointer.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Width the current bounds were built for; starting at -1 makes the first paint with a real
    /// width lay out.
    /// </summary>
    private int _layoutWidth = -1;
    /// <summary>
    /// Guards against re-entry while RelayoutCore sets Height, which raises SizeChanged.
    /// </summary>
    private bool _laying;

    public int SkeletonCount { get; set; }

    public KitCardGrid()
    {
        BackgroundColor = Theme.Canvas;
        MouseDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeave += (_, _) =>
        {
            _hover = -1;
            Cursor = Cursors.Default;
            Invalidate();
        };
        SizeChanged += (_, _) => Relayout();
    }

    public void SetKits(IEnumerable<Kit> kits)
    {
        _kits.Clear();
        _kits.AddRange(kits);
        // The old hover index pointed into the previous list, so it is cleared.
        _hover = -1;
        Relayout();
    }

    private void Relayout()
    {
        // Layout needs a finite width, and must not re-enter itself when setting
        // the height raises SizeChanged.
        var width = Width;
        // Without a width nothing is laid out and _layoutWidth stays as it was, so OnPaint tries
        // again once the width differs.
        if (width <= 0)
        {
            return;
        }

        if (_laying)
        {
            return;
        }

        _laying = true;
        try
        {
            RelayoutCore(width);
        }
        finally
        {
            _laying = false;
        }
    }

    private void RelayoutCore(int width)
    {
        _bounds.Clear();

        // Real kits take precedence; SkeletonCount is read only here, so a changed value appears
        // at the next layout.
        var count = _kits.Count > 0 ? _kits.Count : SkeletonCount;
        if (count == 0)
        {
            _layoutWidth = width;
            Height = 0;
            Invalidate();
            return;
        }

        var usable = width - (EdgePadding * 2);
        // At least one column, and as many as fit at the minimum card width.
        var columns = Math.Max(1, (int)Math.Floor((usable + Gap) / (MinCardWidth + Gap)));
        var cardWidth = (usable - (Gap * (columns - 1))) / columns;

        float y = EdgePadding;
        var column = 0;
        for (var index = 0; index < count; index++)
        {
            var x = EdgePadding + (column * (cardWidth + Gap));
            _bounds.Add(new RectangleF(x, y, cardWidth, CardHeight));

            column++;
            if (column >= columns)
            {
                column = 0;
                y += CardHeight + Gap;
            }
        }

        // A partly filled last row has not yet advanced y, so it is added here; a full last row
        // already advanced inside the loop.
        if (column != 0)
        {
            y += CardHeight + Gap;
        }

        _layoutWidth = width;
        // The loop leaves one trailing gap, which is swapped for the bottom padding: three cards
        // in 2 columns end at y 174, so Height is 174 + 6 - 10 = 170, the last card's bottom 164
        // plus 6.
        Height = (int)Math.Ceiling(y) + (int)EdgePadding - (int)Gap;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.FillRectangle(Theme.Canvas, new RectangleF(0, 0, Width, Height));

        // A width change since the last layout is laid out now, so the bounds
        // painted are never stale.
        if (_layoutWidth != Width)
        {
            Relayout();
        }

        using var titleFont = Theme.SectionFont();
        using var metaFont = Theme.CaptionFont();

        for (var index = 0; index < _bounds.Count; index++)
        {
            var bounds = _bounds[index];
            // Cards outside the area being repainted are skipped.
            if (!bounds.Intersects(e.ClipRectangle))
            {
                continue;
            }

            // Indices past the kit list are placeholders, drawn as plain raised rectangles.
            if (index < _kits.Count)
            {
                PaintCard(g, _kits[index], bounds, index == _hover, titleFont, metaFont);
            }
            else
            {
                g.FillRectangle(Theme.CanvasRaised, bounds);
            }
        }
    }

    private static void PaintCard(Graphics g, Kit kit, RectangleF bounds, bool hover, Font titleFont, Font metaFont)
    {
        g.FillRectangle(Theme.CanvasRaised, bounds);
        using (var frame = new Pen(hover ? Theme.AccentLight : Theme.Rule, hover ? 2 : 1))
            g.DrawRectangle(frame, Inset(bounds, 0.5f));

        var x = bounds.X + TextInset;
        var textWidth = bounds.Width - (TextInset * 2);
        float y = bounds.Y + 9;

        // A blank label falls back to the kit's Id.
        var title = string.IsNullOrWhiteSpace(kit.Label) ? kit.Id : kit.Label;
        g.DrawText(titleFont, Theme.OnCanvas, x, y, Ellipsize(g, titleFont, title, textWidth));
        y += titleFont.LineHeight + 3;

        var toolCount = kit.Tools.Count == 1 ? "1 tool" : $"{kit.Tools.Count} tools";
        g.DrawText(metaFont, Theme.OnCanvasMuted, x, y, toolCount);
        y += metaFont.LineHeight + 2;

        if (!string.IsNullOrWhiteSpace(kit.Description))
        {
            g.DrawText(metaFont, Theme.OnCanvasMuted, x, y, Ellipsize(g, metaFont, kit.Description, textWidth));
        }
    }

    private static RectangleF Inset(RectangleF rect, float by) =>
        new(rect.X + by, rect.Y + by, rect.Width - (by * 2), rect.Height - (by * 2));

    private static string Ellipsize(Graphics g, Font font, string text, float maxWidth)
    {
        if (g.MeasureString(font, text).Width <= maxWidth)
        {
            return text;
        }

        var trimmed = text;
        // One character is dropped per pass until text plus "..." fits, keeping at least one
        // character, so a very narrow card can still overflow.
        while (trimmed.Length > 1 && g.MeasureString(font, trimmed + "...").Width > maxWidth)
        {
            trimmed = trimmed[..^1];
        }

        return trimmed + "...";
    }

    private int HitTest(PointF point)
    {
        // Stopping at the kit count keeps placeholder rectangles from ever being hit.
        for (var index = 0; index < _bounds.Count && index < _kits.Count; index++)
        {
            if (_bounds[index].Contains(point))
            {
                return index;
            }
        }

        return -1;
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        var index = HitTest(e.Location);
        if (index < 0)
        {
            return;
        }

        KitActivated?.Invoke(this, _kits[index]);
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        var hover = HitTest(e.Location);
        if (hover == _hover)
        {
            return;
        }

        _hover = hover;
        // The pointer cursor marks a clickable card.
        Cursor = hover >= 0 ? Cursors.Pointer : Cursors.Default;
        Invalidate();
    }
}
