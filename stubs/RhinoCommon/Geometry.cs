// Stand-in for RhinoCommon's Rhino.Geometry (Rhino is a CAD host and is not rebuilt): points, vectors,
// bounding boxes, 4x4 transforms and meshes with the members the plug-in and the host's OBJ import use.
namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d Origin => new(0, 0, 0);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    /// <summary>Min above Max: the box of nothing, which any union replaces.</summary>
    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z
        && !double.IsNaN(Min.X + Min.Y + Min.Z + Max.X + Max.Y + Max.Z)
        && !double.IsInfinity(Min.X + Min.Y + Min.Z + Max.X + Max.Y + Max.Z);

    public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    /// <summary>The eight corners; bit 0 of the index picks Max.X, bit 1 Max.Y, bit 2 Max.Z.</summary>
    internal Point3d[] Corners()
    {
        var (a, b) = (Min, Max);
        return Enumerable.Range(0, 8)
            .Select(i => new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z))
            .ToArray();
    }
}

/// <summary>An affine transform, kept as the top three rows of Rhino's 4x4 matrix (row-major).</summary>
public struct Transform
{
    private readonly double[] _rows; // null is the identity

    private Transform(double[] rows) => _rows = rows;

    public static Transform Translation(Vector3d motion) =>
        new(new[] { 1, 0, 0, motion.X, 0, 1, 0, motion.Y, 0, 0, 1, motion.Z });

    /// <summary>Uniform scale about <paramref name="anchor"/>, which stays where it is.</summary>
    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        double f = scaleFactor, k = 1 - scaleFactor;
        return new(new[] { f, 0, 0, anchor.X * k, 0, f, 0, anchor.Y * k, 0, 0, f, anchor.Z * k });
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
        var m = t._rows;
        if (m == null) return p;
        return new Point3d(
            m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
            m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
            m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }
}

public abstract class GeometryBase
{
    public abstract BoundingBox GetBoundingBox(bool accurate);

    public abstract bool Transform(Transform xform);

    internal abstract GeometryBase Copy();
}

/// <summary>A polygon mesh: vertex positions and faces as vertex index lists (triangles, quads, n-gons).</summary>
public class Mesh : GeometryBase
{
    internal List<Point3d> Vertices { get; } = new();
    internal List<int[]> Faces { get; } = new();

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var v in Vertices) box.Union(new BoundingBox(v, v));
        return box;
    }

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
        return true;
    }

    internal override GeometryBase Copy()
    {
        var copy = new Mesh();
        copy.Vertices.AddRange(Vertices);
        copy.Faces.AddRange(Faces.Select(f => (int[])f.Clone()));
        return copy;
    }
}
