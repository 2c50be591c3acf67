// Stand-in for Eto.Drawing (headless): colours, geometry, fonts, bitmaps and a Graphics that hand on to
// System.Drawing (libgdiplus under Mono), so images are really decoded, scaled and drawn into.
using System.IO;
using SD = System.Drawing;
using SD2D = System.Drawing.Drawing2D;

namespace Eto.Drawing;

public struct Color
{
    public Color(float red, float green, float blue, float alpha = 1f) { R = red; G = green; B = blue; A = alpha; }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    /// <summary>Eto's order: red, green, blue, then alpha.</summary>
    public static Color FromArgb(int red, int green, int blue, int alpha = 255) =>
        new(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    public int ToArgb() => (Byte(A) << 24) | (Byte(R) << 16) | (Byte(G) << 8) | Byte(B);

    internal SD.Color ToSD() => SD.Color.FromArgb(ToArgb());

    static int Byte(float value) => (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
}

public static class Colors
{
    public static Color Transparent => new(1, 1, 1, 0);
}

public static class SystemColors
{
    /// <summary>
    /// Always opaque black here, whereas Eto returns the platform theme's text colour.
    /// </summary>
    public static Color ControlText => new(0, 0, 0);
}

public struct Size
{
    public Size(int width, int height) { Width = width; Height = height; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public struct SizeF
{
    public SizeF(float width, float height) { Width = width; Height = height; }
    public float Width { get; set; }
    public float Height { get; set; }
}

public struct Point
{
    public Point(int x, int y) { X = x; Y = y; }
    public int X { get; set; }
    public int Y { get; set; }
}

public struct PointF
{
    public PointF(float x, float y) { X = x; Y = y; }
    public float X { get; set; }
    public float Y { get; set; }
    internal SD.PointF ToSD() => new(X, Y);
}

public struct RectangleF
{
    public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }

    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Right => X + Width;
    public float Bottom => Y + Height;

    public bool Contains(PointF point) =>
        Width > 0 && Height > 0 && point.X >= X && point.Y >= Y && point.X < Right && point.Y < Bottom;

    public bool Intersects(RectangleF other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    internal SD.RectangleF ToSD() => new(X, Y, Width, Height);
}

public struct Padding
{
    public Padding(int all) : this(all, all, all, all) { }
    public Padding(int horizontal, int vertical) : this(horizontal, vertical, horizontal, vertical) { }
    public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }

    public static implicit operator Padding(int all) => new(all);
}

public enum SystemFont { Default, Bold }

public enum FontDecoration { None }

public sealed class Font : IDisposable
{
    internal readonly SD.Font Sd;

    /// <summary>
    /// decoration is ignored, and None is its only value here; Eto's FontDecoration also has
    /// Underline and Strikethrough.
    /// </summary>
    public Font(SystemFont systemFont, float? size = null, FontDecoration decoration = FontDecoration.None)
    {
        var style = systemFont == SystemFont.Bold ? SD.FontStyle.Bold : SD.FontStyle.Regular;
        Sd = new SD.Font(SD.SystemFonts.DefaultFont.FontFamily, size ?? SD.SystemFonts.DefaultFont.Size, style);
    }

    /// <summary>The distance between two lines of this font, in pixels.</summary>
    public float LineHeight => Sd.GetHeight(96f);

    public void Dispose() => Sd.Dispose();
}

public static class SystemFonts
{
    public static Font Default(float? size = null) => new(SystemFont.Default, size);
    public static Font Bold(float? size = null) => new(SystemFont.Bold, size);
}

public enum PixelFormat { Format32bppRgba }

public enum ImageInterpolation { Default, None, Low, Medium, High }

public enum ImageFormat { Png, Jpeg }

public abstract class Image : IDisposable
{
    internal abstract SD.Image Sd { get; }

    public Size Size => new(Sd.Width, Sd.Height);
    public int Width => Sd.Width;
    public int Height => Sd.Height;

    public void Dispose() => Sd.Dispose();
}

public class Bitmap : Image
{
    readonly SD.Bitmap sd;
    internal override SD.Image Sd => sd;

    /// <summary>Decodes an encoded image (PNG, JPEG, BMP, GIF...).</summary>
    public Bitmap(byte[] bytes)
    {
        // GDI+ reads lazily from the stream it was given, so the pixels are copied out before it closes.
        using var stream = new MemoryStream(bytes);
        using var decoded = new SD.Bitmap(stream);
        sd = new SD.Bitmap(decoded);
    }

    /// <summary>
    /// pixelFormat is ignored and every bitmap is 32-bit with alpha. Eto also has 24-bit and 32-bit
    /// formats without alpha.
    /// </summary>
    public Bitmap(int width, int height, PixelFormat pixelFormat)
    {
        sd = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
    }

    /// <summary>A copy of <paramref name="image"/>, scaled to the given size.</summary>
    public Bitmap(Image image, int? width = null, int? height = null, ImageInterpolation interpolation = ImageInterpolation.Default)
    {
        sd = new SD.Bitmap(width ?? image.Width, height ?? image.Height, SD.Imaging.PixelFormat.Format32bppArgb);
        using var g = SD.Graphics.FromImage(sd);
        g.InterpolationMode = interpolation switch
        {
            ImageInterpolation.None => SD2D.InterpolationMode.NearestNeighbor,
            ImageInterpolation.Low => SD2D.InterpolationMode.Low,
            ImageInterpolation.High => SD2D.InterpolationMode.HighQualityBicubic,
            _ => SD2D.InterpolationMode.Default,
        };
        g.PixelOffsetMode = SD2D.PixelOffsetMode.HighQuality;
        g.DrawImage(image.Sd, new SD.Rectangle(0, 0, sd.Width, sd.Height));
    }

    public Color GetPixel(int x, int y)
    {
        var c = sd.GetPixel(x, y);
        return Color.FromArgb(c.R, c.G, c.B, c.A);
    }

    /// <summary>
    /// Only PNG and JPEG exist here, and any other value saves as PNG. Eto's ImageFormat also
    /// offers Bitmap, Gif and Tiff.
    /// </summary>
    public void Save(Stream stream, ImageFormat format) => sd.Save(stream, format switch
    {
        ImageFormat.Jpeg => SD.Imaging.ImageFormat.Jpeg,
        _ => SD.Imaging.ImageFormat.Png,
    });
}

/// <summary>
/// Colour and thickness are fixed when the pen is made and cannot be read back. Eto's Pen exposes
/// them as settable properties, along with line caps and dash styles.
/// </summary>
public sealed class Pen : IDisposable
{
    readonly Color color;
    readonly float thickness;

    public Pen(Color color, float thickness = 1f) { this.color = color; this.thickness = thickness; }
    internal SD.Pen ToSD() => new(color.ToSD(), thickness);
    public void Dispose() { }
}

public enum FillMode { Alternate, Winding }

public sealed class GraphicsPath : IDisposable
{
    internal readonly SD2D.GraphicsPath Sd = new();

    public FillMode FillMode
    {
        get => Sd.FillMode == SD2D.FillMode.Winding ? FillMode.Winding : FillMode.Alternate;
        set => Sd.FillMode = value == FillMode.Winding ? SD2D.FillMode.Winding : SD2D.FillMode.Alternate;
    }

    public void AddLines(params PointF[] points) => Sd.AddLines(points.Select(p => p.ToSD()).ToArray());
    public void AddLine(PointF start, PointF end) => Sd.AddLine(start.ToSD(), end.ToSD());
    public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) =>
        Sd.AddBezier(start.ToSD(), control1.ToSD(), control2.ToSD(), end.ToSD());
    public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle) =>
        Sd.AddArc(x, y, width, height, startAngle, sweepAngle);
    public void StartFigure() => Sd.StartFigure();
    public void CloseFigure() => Sd.CloseFigure();
    public void Dispose() => Sd.Dispose();
}

/// <summary>Draws into a bitmap through System.Drawing.</summary>
public sealed class Graphics : IDisposable
{
    readonly SD.Graphics g;
    readonly Stack<SD2D.Matrix> transforms = new();

    public Graphics(Bitmap image) : this(SD.Graphics.FromImage(image.Sd)) { }

    internal Graphics(SD.Graphics graphics)
    {
        g = graphics;
        g.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
    }

    public bool AntiAlias
    {
        get => g.SmoothingMode == SD2D.SmoothingMode.AntiAlias;
        set => g.SmoothingMode = value ? SD2D.SmoothingMode.AntiAlias : SD2D.SmoothingMode.None;
    }

    public void Clear(Color color) => g.Clear(color.ToSD());

    public void ScaleTransform(float scale) => g.ScaleTransform(scale, scale);

    public void SaveTransform() => transforms.Push(g.Transform);

    public void RestoreTransform() => g.Transform = transforms.Pop();

    public void SetClip(RectangleF rectangle) => g.SetClip(rectangle.ToSD());

    public void ResetClip() => g.ResetClip();

    public void FillRectangle(Color color, RectangleF rectangle)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        g.FillRectangle(brush, rectangle.ToSD());
    }

    public void FillPath(Color color, GraphicsPath path)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        g.FillPath(brush, path.Sd);
    }

    public void DrawRectangle(Pen pen, RectangleF rectangle)
    {
        using var sd = pen.ToSD();
        g.DrawRectangle(sd, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    public void DrawEllipse(Pen pen, RectangleF rectangle)
    {
        using var sd = pen.ToSD();
        g.DrawEllipse(sd, rectangle.ToSD());
    }

    public void DrawLine(Pen pen, float startX, float startY, float endX, float endY)
    {
        using var sd = pen.ToSD();
        g.DrawLine(sd, startX, startY, endX, endY);
    }

    public void DrawImage(Image image, RectangleF rectangle) => g.DrawImage(image.Sd, rectangle.ToSD());

    public SizeF MeasureString(Font font, string text)
    {
        var size = g.MeasureString(text ?? string.Empty, font.Sd);
        return new SizeF(size.Width, size.Height);
    }

    public void DrawText(Font font, Color color, float x, float y, string text)
    {
        using var brush = new SD.SolidBrush(color.ToSD());
        g.DrawString(text ?? string.Empty, font.Sd, brush, x, y);
    }

    public void Dispose()
    {
        g.Flush();
        g.Dispose();
    }
}
