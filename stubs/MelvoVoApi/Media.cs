// Stand-in for the MelvoVo generation back end's media work: decodes, scales and draws images with
// System.Drawing, writes OBJ box models, and reads multipart/form-data request bodies.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MelvoVoApi;

/// <summary>One part of a multipart/form-data body.</summary>
internal sealed class Part
{
    public string Name { get; set; }
    public string FileName { get; set; }
    public string ContentType { get; set; }
    public byte[] Data { get; set; }
}

internal static class Media
{
    public const int ThumbEdge = 256;

    /// <summary>A decoded copy of <paramref name="bytes"/>, or null when they are not an image.</summary>
    public static Bitmap Decode(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            using var image = new Bitmap(stream);
            return new Bitmap(image);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static byte[] Png(Image image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary><paramref name="source"/> scaled to fill <paramref name="width"/> x <paramref name="height"/>, centre-cropped to that shape.</summary>
    public static Bitmap Cover(Image source, int width, int height)
    {
        var scale = Math.Max((double)width / source.Width, (double)height / source.Height);
        var w = source.Width * scale;
        var h = source.Height * scale;
        var result = new Bitmap(width, height);
        using var g = Graphics.FromImage(result);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, (float)((width - w) / 2), (float)((height - h) / 2), (float)w, (float)h);
        return result;
    }

    /// <summary><paramref name="source"/> shrunk so its long edge is at most <see cref="ThumbEdge"/>.</summary>
    public static Bitmap Thumb(Image source)
    {
        var scale = Math.Min(1.0, (double)ThumbEdge / Math.Max(source.Width, source.Height));
        return Cover(source, Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
    }

    /// <summary>A plain picture of the given size whose colours and shapes follow <paramref name="seed"/>.</summary>
    public static Bitmap Plain(int width, int height, int seed)
    {
        var random = new Random(seed);
        Color Pick() => Color.FromArgb(random.Next(40, 230), random.Next(40, 230), random.Next(40, 230));
        var result = new Bitmap(width, height);
        using var g = Graphics.FromImage(result);
        using (var sky = new LinearGradientBrush(new Rectangle(0, 0, width, height), Pick(), Pick(), LinearGradientMode.Vertical))
            g.FillRectangle(sky, 0, 0, width, height);
        for (var i = 0; i < 4; i++)
        {
            using var block = new SolidBrush(Color.FromArgb(170, Pick()));
            var w = width * (0.15 + random.NextDouble() * 0.3);
            var h = height * (0.2 + random.NextDouble() * 0.5);
            g.FillRectangle(block, (float)(random.NextDouble() * (width - w)), (float)(height - h), (float)w, (float)h);
        }
        return result;
    }

    /// <summary>A closed box, Z up, standing on the origin: <paramref name="aspect"/> wide, 1 tall, half as deep as the smaller of the two.</summary>
    public static byte[] BoxObj(double aspect)
    {
        var x = aspect / 2;
        var y = Math.Min(aspect, 1) / 4;
        var text = new StringBuilder("# MelvoVo model\no model\n");
        foreach (var (vx, vy, vz) in new[]
                 {
                     (-x, -y, 0.0), (x, -y, 0.0), (x, y, 0.0), (-x, y, 0.0),
                     (-x, -y, 1.0), (x, -y, 1.0), (x, y, 1.0), (-x, y, 1.0),
                 })
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0:0.####} {1:0.####} {2:0.####}", vx, vy, vz));
        text.Append("f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    /// <summary>The parts of a multipart/form-data body.</summary>
    public static List<Part> ParseMultipart(byte[] body, string contentType)
    {
        var boundary = Regex.Match(contentType ?? string.Empty, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        if (boundary.Length == 0) throw new ApiError(400, "INVALID_MULTIPART", "The body is not multipart/form-data.");
        var start = Encoding.ASCII.GetBytes("--" + boundary);
        var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        var parts = new List<Part>();
        var pos = IndexOf(body, start, 0);
        if (pos < 0) return parts;
        pos += start.Length;
        while (pos + 1 < body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
        {
            pos += 2; // CRLF after the boundary
            var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), pos);
            var next = headerEnd < 0 ? -1 : IndexOf(body, delimiter, headerEnd + 4);
            if (next < 0) throw new ApiError(400, "INVALID_MULTIPART", "A multipart section is cut short.");
            var headers = Encoding.UTF8.GetString(body, pos, headerEnd - pos);
            var data = new byte[next - headerEnd - 4];
            Buffer.BlockCopy(body, headerEnd + 4, data, 0, data.Length);
            parts.Add(new Part
            {
                Name = Header(headers, @"[;\s]name=""?([^"";\r\n]*)"),
                FileName = Header(headers, @"filename=""?([^"";\r\n]*)"),
                ContentType = Header(headers, @"Content-Type:\s*([^\r\n;]+)"),
                Data = data,
            });
            pos = next + delimiter.Length;
        }
        return parts;
    }

    private static string Header(string headers, string pattern)
    {
        var match = Regex.Match(headers, pattern, RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        for (var i = from; i <= haystack.Length - needle.Length; i++)
        {
            var j = 0;
            while (j < needle.Length && haystack[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}
