using LormeTor.Tools;
using Xunit;

namespace MelvoVo.Tests.RhinoSide;

public class ImageRowLayoutTests
{
    // The image field's own sizes: 66 px slots, 4 px apart, a 30 px add button.
    [Theory]
    [InlineData(500, false, 1)] // a single-image field holds its one slot
    [InlineData(-1, true, 3)]   // a list before the panel has a width
    [InlineData(236, true, 2)]  // three slots would fit, but not with the add button after them
    [InlineData(50, true, 1)]   // narrower than one slot still shows one
    public void ColumnsFor_fits_the_slots_and_the_add_button_to_the_width(int width, bool isList, int expected)
    {
        // Arguments are width, slot size, gap, add-button width and list flag; a negative width
        // stands for a panel not yet measured.
        Assert.Equal(expected, ImageRowLayout.ColumnsFor(width, 66, 4, 30, isList));
    }
}
