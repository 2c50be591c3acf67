using System.Text;
using LormeTor.Tools;
using Xunit;

namespace MelvoVo.Tests.RhinoSide;

public class ModelInsertPlanTests
{
    /// <summary>
    /// The binary glTF header, the "glTF" magic then version 2, which SniffExtension reports as
    /// .glb.
    /// </summary>
    private static readonly byte[] Glb = Encoding.ASCII.GetBytes("glTF\u0002\0\0\0");

    [Theory]
    [InlineData("chair.obj", true)]   // a format Rhino imports
    [InlineData("chair.bin", true)]   // a name that says nothing: the bytes decide
    [InlineData("chair.usdz", false)] // a model format Rhino does not import
    public void MightImport_offers_insert_unless_the_name_rules_it_out(string fileName, bool expected)
    {
        Assert.Equal(expected, ModelInsertPlan.MightImport(fileName));
    }

    [Fact]
    public void RefusalFor_names_what_is_refused_and_passes_what_Rhino_imports()
    {
        Assert.Null(ModelInsertPlan.RefusalFor("chair.glb"));
        // The extension matches regardless of case, and the refusal quotes it in lower case.
        Assert.Contains(".usdz", ModelInsertPlan.RefusalFor("chair.USDZ"));
        Assert.Contains("no file type", ModelInsertPlan.RefusalFor("chair"));
    }

    [Theory]
    [InlineData("chair.obj", "chair.obj")] // the name already says it
    [InlineData("Tool-1.bin", "Tool-1.glb")] // the bytes say it
    [InlineData("", "model.glb")]          // nothing to name it after
    public void ResolveImportFileName_takes_the_name_or_else_the_bytes(string fileName, string expected)
    {
        Assert.Equal(expected, ModelInsertPlan.ResolveImportFileName(fileName, Glb));
    }

    [Fact]
    public void ResolveImportFileName_is_null_when_neither_gives_an_importable_format()
    {
        // The bytes are recognised, but as a format Rhino does not import.
        Assert.Null(ModelInsertPlan.ResolveImportFileName("result.bin", Encoding.ASCII.GetBytes("PK\u0003\u0004zipped")));
    }

    [Theory]
    [InlineData("glTF\u0002\0\0\0", ".glb")]
    [InlineData("PK\u0003\u0004zipped", ".usdz")]
    [InlineData("solid chair\nfacet normal 0 0 1", ".stl")]
    [InlineData("{\"asset\": {\"version\": \"2.0\"}}", ".gltf")]
    [InlineData("# a comment first\nv 0 0 0\nv 1 0 0", ".obj")]
    [InlineData("{\"not\": \"a model\"}", null)]
    [InlineData("v 1", null)] // too short to say anything
    public void SniffExtension_reads_the_format_from_the_bytes(string content, string? expected)
    {
        Assert.Equal(expected, ModelInsertPlan.SniffExtension(Encoding.ASCII.GetBytes(content)));
    }

    [Fact]
    public void SniffExtension_knows_binary_STL_by_its_length_matching_its_triangle_count()
    {
        // Binary STL is an 80-byte header, a 4-byte triangle count, then 50 bytes per triangle: 84
        // + 2 × 50 = 184 bytes.
        var stl = new byte[84 + (50 * 2)];
        BitConverter.GetBytes(2u).CopyTo(stl, 80);
        var miscounted = (byte[])stl.Clone();
        // A count of 3 would need 234 bytes, so the same 184 bytes no longer pass as STL.
        BitConverter.GetBytes(3u).CopyTo(miscounted, 80);

        Assert.Equal(".stl", ModelInsertPlan.SniffExtension(stl));
        Assert.Null(ModelInsertPlan.SniffExtension(miscounted));
    }

    [Theory]
    [InlineData(1.8734, 1.9)]  // two significant figures, in decimals
    [InlineData(1873.4, 1900)] // two significant figures, in hundreds
    [InlineData(double.NaN, 0)] // no size to go on
    public void DefaultTargetSize_offers_a_round_number_near_the_imported_size(double imported, double expected)
    {
        // Rounding keeps two significant figures at any scale: 1.8734 gives 1.9 and 1873.4 gives
        // 1900.
        Assert.Equal(expected, ModelInsertPlan.DefaultTargetSize(imported));
    }

    [Theory]
    [InlineData(2, 10, 5)]
    [InlineData(2, 0, 1)]  // nothing to scale to
    public void ScaleFactorFor_takes_the_longest_side_to_the_target(double imported, double target, double expected)
    {
        // 10 / 2 gives 5; a zero target leaves the model at scale 1 rather than collapsing it.
        Assert.Equal(expected, ModelInsertPlan.ScaleFactorFor(imported, target));
    }

    [Theory]
    [InlineData("Kit::Image to 3D", "Kit Image to 3D")] // a layer path separator would nest it a level deeper
    [InlineData("  ", "Model")]
    public void ChildLayerNameFor_makes_the_tool_name_one_level_of_a_layer_path(string toolName, string expected)
    {
        Assert.Equal(expected, ModelInsertPlan.ChildLayerNameFor(toolName));
    }
}
