using System.IO;
using System.Text;

namespace LormeTor.Tools;

/// <summary>
/// What may be brought into a Rhino document and how: which model formats Rhino imports, a format
/// read from a file's bytes when its name does not say, and the size and layer a model lands at.
///
/// Deliberately pure - no Rhino, no Eto - so every rule here is testable on its own.
/// </summary>
internal static class ModelInsertPlan
{
    /// <summary>The model formats Rhino imports.</summary>
    private static readonly HashSet<string> Importable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".3dm", ".obj", ".stl", ".fbx", ".glb", ".gltf"
    };

    /// <summary>Extensions that say nothing about the format: the bytes decide.</summary>
    private static readonly HashSet<string> Untelling = new(StringComparer.OrdinalIgnoreCase)
    {
        string.Empty, ".bin"
    };

    /// <summary>
    /// Binary STL is an 80-byte header plus a 4-byte triangle count.
    /// </summary>
    private const int BinaryStlHeader = 84;
    private const int BinaryStlTriangle = 50;

    /// <summary>
    /// True when a result by this name could be inserted: its extension is one Rhino imports, or it
    /// has none worth the name and its bytes will decide.
    /// </summary>
    public static bool MightImport(string? fileName)
    {
        string extension = Path.GetExtension(fileName ?? string.Empty);
        return Importable.Contains(extension) || Untelling.Contains(extension);
    }

    /// <summary>
    /// Why a file by this name cannot be imported, or null when Rhino imports it.
    /// </summary>
    public static string? RefusalFor(string? fileName)
    {
        string extension = Path.GetExtension(fileName ?? string.Empty);
        if (Importable.Contains(extension))
        {
            return null;
        }

        return extension.Length == 0
            ? "this model has no file type, so Rhino cannot import it. Save as writes the file."
            : $"Rhino cannot import {extension.ToLowerInvariant()} models, so this one cannot be inserted. Save as writes the file.";
    }

    /// <summary>
    /// The name to import under: the file's own when Rhino imports it, else the same name with the
    /// extension its bytes show, or null when neither gives a format Rhino imports.
    /// </summary>
    public static string? ResolveImportFileName(string? fileName, byte[]? bytes)
    {
        // A name Rhino imports is kept as is, even when its bytes say otherwise.
        if (RefusalFor(fileName) == null)
        {
            return fileName;
        }

        string? sniffed = SniffExtension(bytes);
        // Formats sniffed but not importable, such as .usdz, return null; the caller then names
        // the format in its refusal.
        if (sniffed == null || !Importable.Contains(sniffed))
        {
            return null;
        }

        string stem = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        // An empty stem becomes "model", so a bare ".bin" sniffed as STL imports as "model.stl".
        return (string.IsNullOrWhiteSpace(stem) ? "model" : stem) + sniffed;
    }

    /// <summary>
    /// The extension (with its dot) of the model format the bytes are in, or null when they are in
    /// none of the formats a provider delivers models in.
    /// </summary>
    public static string? SniffExtension(byte[]? bytes)
    {
        if (bytes == null || bytes.Length < 4)
        {
            return null;
        }

        if (StartsWith(bytes, "glTF"))
        {
            return ".glb";
        }

        if (StartsWith(bytes, "PK\u0003\u0004"))
        {
            return ".usdz"; // the one zipped model format providers deliver
        }

        // The length must equal 84 + 50 x count exactly: 2 triangles means 184 bytes. The long
        // product cannot overflow for any uint count.
        if (bytes.Length >= BinaryStlHeader
            && BitConverter.ToUInt32(bytes, 80) * (long)BinaryStlTriangle + BinaryStlHeader == bytes.Length)
        {
            return ".stl";
        }

        // Only the first 1024 bytes are read as ASCII, so text formats must show their marker
        // there.
        string head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).TrimStart();
        if (head.StartsWith("solid", StringComparison.Ordinal))
        {
            return ".stl";
        }

        if (head.StartsWith("{", StringComparison.Ordinal) && head.IndexOf("\"asset\"", StringComparison.Ordinal) >= 0)
        {
            return ".gltf";
        }

        // OBJ needs a vertex line ("v " at line start) within that window; comment or material
        // lines alone return null.
        foreach (string line in head.Split('\n'))
        {
            if (line.StartsWith("v ", StringComparison.Ordinal))
            {
                return ".obj";
            }
        }

        return null;
    }

    private static bool StartsWith(byte[] bytes, string magic)
    {
        return bytes.Length >= magic.Length && Encoding.ASCII.GetString(bytes, 0, magic.Length) == magic;
    }

    /// <summary>
    /// The size to offer for the model's longest side: the imported size rounded to two significant
    /// figures, or 0 when the imported size gives nothing to go on.
    /// </summary>
    public static double DefaultTargetSize(double importedLongest)
    {
        if (double.IsNaN(importedLongest) || double.IsInfinity(importedLongest) || importedLongest <= 0)
        {
            return 0;
        }

        // Rounded to decimals where it has them, so the offer reads 1.9 rather than 1.9000000000000001.
        int decimals = 1 - (int)Math.Floor(Math.Log10(importedLongest));
        if (decimals >= 0)
        {
            // Math.Round takes at most 15 decimals; 1e-20 rounds to 0 at that cap, and the caller
            // treats 0 as nothing to go on.
            return Math.Round(importedLongest, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
        }

        // 1234: decimals is -2, so magnitude 100 gives round(12.34) x 100 = 1200.
        double magnitude = Math.Pow(10, -decimals);
        return Math.Round(importedLongest / magnitude, MidpointRounding.AwayFromZero) * magnitude;
    }

    /// <summary>
    /// The uniform scale that takes the imported longest side to the target; 1 when either size is
    /// not a positive number.
    /// </summary>
    public static double ScaleFactorFor(double importedLongest, double targetLongest)
    {
        // The !(x > 0) form also rejects NaN, which compares false.
        if (!(importedLongest > 0) || !(targetLongest > 0)
            || double.IsInfinity(importedLongest) || double.IsInfinity(targetLongest))
        {
            return 1.0;
        }

        // 2.5 imported to a target of 10 scales by 4.
        return targetLongest / importedLongest;
    }

    /// <summary>
    /// The sub-layer a tool's inserts go on: the tool's name, made safe as one level of a layer path.
    /// </summary>
    public static string ChildLayerNameFor(string? toolName)
    {
        // "::" separates levels in a Rhino layer path, so "A::B" becomes "A B" to stay one level.
        // An empty or blank name falls back to "Model".
        string name = (toolName ?? string.Empty).Replace("::", " ").Trim();
        return name.Length == 0 ? "Model" : name;
    }
}
