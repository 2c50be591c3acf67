/*
 * Paints a two-line text banner: it fills the control with the canvas colour, then draws a large
 * bold title and a small letter-spaced line under it, each centred across the width, with the two
 * lines together centred top to bottom.
 */
using Eto.Drawing;
using Eto.Forms;

namespace LormeTor.UI.Controls
{
    /// <summary>The product name with the product line centred beneath it.</summary>
    internal sealed class BrandHeader : Drawable
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.FillRectangle(Theme.Canvas, new RectangleF(0, 0, Width, Height));

            using var big = new Font(SystemFont.Bold, 15);
            using var small = new Font(SystemFont.Default, 7);
            var top = graphics.MeasureString(big, "MelvoVo");
            var bottom = graphics.MeasureString(small, "F O R   R H I N O");
            // The 6-pixel gap between the lines is counted here and again in the second DrawText,
            // so both must change together.
            var total = top.Height + bottom.Height + 6;
            var y = (Height - total) / 2f;

            graphics.DrawText(big, Theme.OnCanvas, (Width - top.Width) / 2f, y, "MelvoVo");
            graphics.DrawText(small, Theme.AccentLight, (Width - bottom.Width) / 2f, y + top.Height + 6, "F O R   R H I N O");
        }
    }
}
