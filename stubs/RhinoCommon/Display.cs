// Stand-in for RhinoCommon's Rhino.Display (Rhino is a CAD host and is not rebuilt): model views and
// viewports, display modes and display conduits. CaptureToBitmap really draws with System.Drawing: the
// bounding boxes of the objects the enabled conduits let through, seen from the view (Top = XY,
// Front = XZ, Right = YZ, Perspective = a fixed oblique projection), framed on the whole model and
// fitted to the size asked, over the construction-plane grid and axes when asked.
using System.Drawing;
using System.Drawing.Drawing2D;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

[Flags]
public enum ViewTypeFilter { Model = 1 }

internal enum ViewProjection { Top, Front, Right, Perspective }

public sealed class DisplayModeDescription
{
    private static readonly DisplayModeDescription[] Modes =
        { new("Wireframe"), new("Shaded"), new("Rendered"), new("Ghosted") };

    private DisplayModeDescription(string name) => LocalName = name;

    public string LocalName { get; }

    internal static DisplayModeDescription Named(string name) => Modes.First(m => m.LocalName == name);

    public static DisplayModeDescription[] GetDisplayModes() => (DisplayModeDescription[])Modes.Clone();
}

public class DrawObjectEventArgs : EventArgs
{
    internal DrawObjectEventArgs(RhinoObject rhinoObject) => RhinoObject = rhinoObject;

    public RhinoObject RhinoObject { get; }

    /// <summary>Set to false to keep the object out of the picture.</summary>
    public bool DrawObject { get; set; } = true;
}

public class DisplayConduit
{
    private static readonly List<DisplayConduit> EnabledConduits = new();
    private bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            lock (EnabledConduits)
            {
                _enabled = value;
                EnabledConduits.Remove(this);
                if (value) EnabledConduits.Add(this);
            }
        }
    }

    protected virtual void PreDrawObject(DrawObjectEventArgs e) { }

    /// <summary>Asks every enabled conduit, in the order they were enabled, whether the object is drawn.</summary>
    internal static bool ShouldDraw(RhinoObject rhinoObject)
    {
        DisplayConduit[] conduits;
        lock (EnabledConduits) conduits = EnabledConduits.ToArray();
        var e = new DrawObjectEventArgs(rhinoObject);
        foreach (var conduit in conduits) conduit.PreDrawObject(e);
        return e.DrawObject;
    }
}

public sealed class RhinoViewport
{
    private readonly Stack<ViewProjection> _pushed = new();

    internal RhinoViewport(ViewProjection projection)
    {
        Projection = projection;
        Name = projection.ToString();
        DisplayMode = DisplayModeDescription.Named(projection == ViewProjection.Perspective ? "Shaded" : "Wireframe");
    }

    internal Guid Id { get; } = Guid.NewGuid();
    public string Name { get; }

    /// <summary>One pane of the four-view layout.</summary>
    public Size Size { get; } = new(900, 600);

    public DisplayModeDescription DisplayMode { get; set; }
    internal ViewProjection Projection { get; set; }

    public void PushViewProjection() => _pushed.Push(Projection);

    public bool PopViewProjection()
    {
        if (_pushed.Count == 0) return false;
        Projection = _pushed.Pop();
        return true;
    }

    /// <summary>World point to view coordinates: u right, v up, depth towards the viewer.</summary>
    internal (double U, double V, double Depth) Project(Point3d p) => Projection switch
    {
        ViewProjection.Top => (p.X, p.Y, p.Z),
        ViewProjection.Front => (p.X, p.Z, -p.Y),
        ViewProjection.Right => (p.Y, p.Z, p.X),
        // Seen from (1, -1, 1): X runs to the lower right, Y to the upper right, Z up.
        _ => ((p.X + p.Y) / Math.Sqrt(2), (-p.X + p.Y + 2 * p.Z) / Math.Sqrt(6), (p.X - p.Y + p.Z) / Math.Sqrt(3)),
    };

    /// <summary>The construction plane's (x, y) as a world point: XY for Top and Perspective, XZ for Front, YZ for Right.</summary>
    internal Point3d FromConstructionPlane(double x, double y) => Projection switch
    {
        ViewProjection.Front => new Point3d(x, 0, y),
        ViewProjection.Right => new Point3d(0, x, y),
        _ => new Point3d(x, y, 0),
    };
}

public sealed class RhinoView
{
    internal RhinoView(RhinoDoc document, ViewProjection projection)
    {
        Document = document;
        ActiveViewport = new RhinoViewport(projection);
    }

    public RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }
    public Guid ActiveViewportID => ActiveViewport.Id;

    public Bitmap CaptureToBitmap(bool grid, bool worldAxes, bool cplaneAxes) =>
        CaptureToBitmap(ActiveViewport.Size, grid, worldAxes, cplaneAxes);

    public Bitmap CaptureToBitmap(Size size, bool grid, bool worldAxes, bool cplaneAxes) =>
        ViewDrawing.Draw(this, size, ActiveViewport.DisplayMode, grid, worldAxes, cplaneAxes);

    /// <summary>Draws in <paramref name="mode"/>, which shows the grid and axes as Rhino's modes do.</summary>
    public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode) =>
        ViewDrawing.Draw(this, size, mode, true, true, true);
}

internal static class ViewDrawing
{
    private static readonly Color Background = Color.FromArgb(160, 160, 160);
    private static readonly Color SelectionColor = Color.FromArgb(255, 255, 0);

    public static Bitmap Draw(RhinoView view, Size size, DisplayModeDescription mode, bool grid, bool worldAxes, bool cplaneAxes)
    {
        var viewport = view.ActiveViewport;
        int width = Math.Max(1, size.Width), height = Math.Max(1, size.Height);
        var boxes = view.Document.Objects
            .Select(o => (Object: o, Box: o.Geometry.GetBoundingBox(true)))
            .Where(x => x.Box.IsValid)
            .ToList();

        // The view is framed on the whole model (zoom extents), whatever the conduits let through.
        var points = boxes.SelectMany(x => x.Box.Corners()).ToList();
        if (points.Count == 0)
            points = new[] { (-50, -50), (50, 50), (-50, 50), (50, -50) }.Select(c => viewport.FromConstructionPlane(c.Item1, c.Item2)).ToList();
        var projected = points.Select(viewport.Project).ToList();
        double minU = projected.Min(p => p.U), maxU = projected.Max(p => p.U);
        double minV = projected.Min(p => p.V), maxV = projected.Max(p => p.V);
        double pad = Math.Max(1e-6, Math.Max(maxU - minU, maxV - minV)) * 0.1;
        minU -= pad; maxU += pad; minV -= pad; maxV += pad;
        double scale = Math.Min(width / (maxU - minU), height / (maxV - minV));
        double centerU = (minU + maxU) / 2, centerV = (minV + maxV) / 2;

        PointF ToScreen(Point3d p)
        {
            var (u, v, _) = viewport.Project(p);
            return new PointF((float)(width / 2.0 + (u - centerU) * scale), (float)(height / 2.0 - (v - centerV) * scale));
        }

        var bitmap = new Bitmap(width, height);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(mode.LocalName == "Rendered" ? Color.White : Background);

        if (grid || cplaneAxes)
        {
            // The grid covers what the view shows (Top, Front, Right) or the model's footprint (Perspective).
            var plane = viewport.Projection == ViewProjection.Perspective
                ? points.Select(p => (p.X, p.Y)).ToList()
                : new List<(double, double)> { (centerU - width / 2.0 / scale, centerV - height / 2.0 / scale), (centerU + width / 2.0 / scale, centerV + height / 2.0 / scale) };
            double x0 = plane.Min(p => p.Item1), x1 = plane.Max(p => p.Item1), y0 = plane.Min(p => p.Item2), y1 = plane.Max(p => p.Item2);
            if (viewport.Projection == ViewProjection.Perspective)
            {
                double margin = Math.Max(x1 - x0, y1 - y0) * 0.25;
                (x0, x1, y0, y1) = (x0 - margin, x1 + margin, y0 - margin, y1 + margin);
            }
            double step = NiceStep(Math.Max(x1 - x0, y1 - y0) / 20);
            x0 = Math.Floor(x0 / step) * step; x1 = Math.Ceiling(x1 / step) * step;
            y0 = Math.Floor(y0 / step) * step; y1 = Math.Ceiling(y1 / step) * step;
            if (grid)
            {
                using var minor = new Pen(Color.FromArgb(145, 145, 145));
                using var major = new Pen(Color.FromArgb(115, 115, 115));
                for (double x = x0; x <= x1 + step / 2; x += step)
                    g.DrawLine(Math.Abs(Math.Round(x / step)) % 5 == 0 ? major : minor,
                        ToScreen(viewport.FromConstructionPlane(x, y0)), ToScreen(viewport.FromConstructionPlane(x, y1)));
                for (double y = y0; y <= y1 + step / 2; y += step)
                    g.DrawLine(Math.Abs(Math.Round(y / step)) % 5 == 0 ? major : minor,
                        ToScreen(viewport.FromConstructionPlane(x0, y)), ToScreen(viewport.FromConstructionPlane(x1, y)));
            }
            if (cplaneAxes)
            {
                using var xAxis = new Pen(Color.FromArgb(150, 75, 75), 1.5f);
                using var yAxis = new Pen(Color.FromArgb(75, 150, 75), 1.5f);
                g.DrawLine(xAxis, ToScreen(viewport.FromConstructionPlane(x0, 0)), ToScreen(viewport.FromConstructionPlane(x1, 0)));
                g.DrawLine(yAxis, ToScreen(viewport.FromConstructionPlane(0, y0)), ToScreen(viewport.FromConstructionPlane(0, y1)));
            }
        }

        var faces = new[] { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
        foreach (var (rhinoObject, box) in boxes.Where(x => DisplayConduit.ShouldDraw(x.Object)))
        {
            var corners = box.Corners().Select(ToScreen).ToArray();
            var color = rhinoObject.Selected ? SelectionColor : LayerColor(view.Document, rhinoObject);
            if (mode.LocalName != "Wireframe")
            {
                var fill = mode.LocalName == "Rendered" ? Color.FromArgb(235, 235, 235) : Blend(color, Color.White, 0.8);
                using var brush = new SolidBrush(mode.LocalName == "Ghosted" ? Color.FromArgb(100, fill) : fill);
                foreach (var face in faces) g.FillPolygon(brush, face.Select(i => corners[i]).ToArray());
            }
            using var pen = new Pen(color, 1.5f);
            // The twelve edges join corners whose indices differ in one bit.
            for (int a = 0; a < 8; a++)
                foreach (var bit in new[] { 1, 2, 4 })
                    if ((a & bit) == 0) g.DrawLine(pen, corners[a], corners[a | bit]);
        }

        if (worldAxes)
        {
            // The world axes icon in the lower left corner.
            var origin = new PointF(30, height - 30);
            var axes = new[] { (new Point3d(1, 0, 0), Color.Red), (new Point3d(0, 1, 0), Color.Green), (new Point3d(0, 0, 1), Color.Blue) };
            foreach (var (tip, color) in axes)
            {
                var (u, v, _) = viewport.Project(tip);
                if (Math.Abs(u) + Math.Abs(v) < 1e-9) continue; // pointing at the viewer
                using var pen = new Pen(color, 2f);
                g.DrawLine(pen, origin, new PointF(origin.X + (float)(u * 20), origin.Y - (float)(v * 20)));
            }
        }
        return bitmap;
    }

    private static Color LayerColor(RhinoDoc doc, RhinoObject rhinoObject)
    {
        var index = rhinoObject.Attributes.LayerIndex;
        return index >= 0 && index < doc.Layers.Count ? doc.Layers[index].Color : Color.Black;
    }

    private static Color Blend(Color from, Color to, double t) => Color.FromArgb(
        (int)(from.R + (to.R - from.R) * t), (int)(from.G + (to.G - from.G) * t), (int)(from.B + (to.B - from.B) * t));

    /// <summary>1, 2 or 5 times a power of ten, at least <paramref name="rough"/>.</summary>
    private static double NiceStep(double rough)
    {
        var power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(rough, 1e-9))));
        return new[] { 1, 2, 5, 10 }.Select(m => m * power).First(s => s >= rough);
    }
}
