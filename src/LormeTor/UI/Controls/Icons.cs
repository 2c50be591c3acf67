using Eto.Drawing;

namespace LormeTor.UI.Controls;

/// <summary>
/// Vector glyphs rendered to <see cref="Bitmap"/>s. Glyphs are built against a 24 unit
/// grid, drawn with the given colour, then scaled to the requested size.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Glyph coordinates live in a 24x24 box. Render scales by size / Grid, so a size of 48 draws
    /// at 2x and a size of 12 at 0.5x.
    /// </summary>
    private const float Grid = 24f;

    public static Bitmap OpenInNew(int size, Color color)
    {
        using var path = BuildOpenInNew();
        return Render(size, color, path);
    }

    /// <summary>Material Icons "open_in_new": an arrow leaving a box's corner.</summary>
    private static GraphicsPath BuildOpenInNew()
    {
        // The path holds two figures, and both are filled in a single FillPath call.
        var path = new GraphicsPath { FillMode = FillMode.Winding };

        // Arrow head and shaft: a V whose arms cross in the open box's top-right corner.
        path.AddLines(new PointF(14, 3), new PointF(14, 5), new PointF(17.59f, 5),
                      new PointF(7.76f, 14.83f), new PointF(9.17f, 16.24f),
                      new PointF(19, 6.41f), new PointF(19, 10), new PointF(21, 10), new PointF(21, 3));
        path.CloseFigure();

        // Open box, missing its top-right corner.
        path.StartFigure();
        path.AddLines(new PointF(19, 19), new PointF(5, 19), new PointF(5, 5), new PointF(12, 5), new PointF(12, 3), new PointF(5, 3));
        // Rounds the box's top-left corner, from (5,3) to (3,5), with a two-unit curve.
        path.AddBezier(new PointF(5, 3), new PointF(3.89f, 3), new PointF(3, 3.9f), new PointF(3, 5));
        path.AddLine(new PointF(3, 5), new PointF(3, 19));
        // Each 4x4 arc has radius 2 and rounds a bottom corner. The sweep is negative so the arc
        // runs in the same direction as the outline.
        path.AddArc(3, 17, 4, 4, 180, -90);
        path.AddLine(new PointF(5, 21), new PointF(19, 21));
        path.AddArc(17, 17, 4, 4, 90, -90);
        path.AddLines(new PointF(21, 19), new PointF(21, 12), new PointF(19, 12), new PointF(19, 19));
        path.CloseFigure();

        return path;
    }

    private static Bitmap Render(int size, Color color, GraphicsPath path)
    {
        // The caller owns the returned bitmap. Only the Graphics object is disposed here.
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppRgba);

        using var g = new Graphics(bitmap);
        // Clears to transparent so that only the glyph itself is opaque when the icon is placed on
        // any background.
        g.Clear(Colors.Transparent);
        g.AntiAlias = true;
        g.ScaleTransform(size / Grid);
        g.FillPath(color, path);

        return bitmap;
    }
}
