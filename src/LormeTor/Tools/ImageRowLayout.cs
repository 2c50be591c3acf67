namespace LormeTor.Tools;

/// <summary>
/// How many image slots share one row of an image field. Pure, so it reasons without Eto loaded.
/// </summary>
internal static class ImageRowLayout
{
    /// <summary>Columns assumed before the panel has a width.</summary>
    private const int DefaultColumns = 3;

    /// <summary>
    /// Slots that fit one row at <paramref name="width"/>. A list keeps room at the end of every row
    /// for its add button and always shows at least one slot; a single-image field holds one slot.
    /// </summary>
    public static int ColumnsFor(int width, int slotWidth, int spacing, int addButtonWidth, bool isList)
    {
        if (!isList)
        {
            return 1;
        }

        if (width <= 0)
        {
            return DefaultColumns;
        }

        // Width 400, add button 40, slots 100 with spacing 10: 360 / 110 = 3 columns. A width
        // narrower than the add button still gives 1.
        return Math.Max(1, (width - addButtonWidth) / (slotWidth + spacing));
    }
}
