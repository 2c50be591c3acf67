/*
 * Draws the result image either scaled to fit the control or at its pixel size, centred and
 * shifted by a pan offset, and shows a centred caption instead when there is no image. With a
 * compare image set and wipe on, both images are painted with the same placement and clipped at a
 * vertical seam stored as a fraction of the width. The mouse handlers share the drag fields: a
 * press records the start point, movement updates either the seam or the pan depending on the
 * mode, and release ends the drag. Setting Image or ActualSize resets the pan to zero.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace LormeTor.UI.Controls
{
    /// <summary>
    /// Shows the finished image, and when given a second image - the source it was made from - flips between
    /// the two in place instead of opening another window.
    ///
    /// In wipe mode dragging moves the divider; at actual size dragging pans the image.
    /// </summary>
    internal sealed class ResultViewer : Drawable
    {
        Bitmap _image;
        Bitmap _compare;
        bool _actualSize;
        bool _wipe;
        /// <summary>
        /// Seam position as a fraction of the width, from 0 to 1; 0.5 starts it in the middle.
        /// </summary>
        float _wipeAt = 0.5f;
        PointF _pan;
        /// <summary>
        /// Null while no button is held; _dragPanFrom keeps the pan from the moment of the press,
        /// so movement is applied relative to it.
        /// </summary>
        PointF? _dragFrom;
        PointF _dragPanFrom;

        public ResultViewer()
        {
            BackgroundColor = Theme.Canvas;
            CanFocus = true;
            MouseDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseUp += (_, _) => _dragFrom = null;
        }

        public Bitmap Image
        {
            get => _image;
            set { _image = value; _pan = default; Invalidate(); }
        }

        public Bitmap CompareImage
        {
            get => _compare;
            // Unlike Image, replacing the compare image keeps the current pan.
            set { _compare = value; Invalidate(); }
        }

        public bool ActualSize
        {
            get => _actualSize;
            set { _actualSize = value; _pan = default; Invalidate(); }
        }

        public bool Wipe
        {
            get => _wipe;
            set { _wipe = value; Invalidate(); }
        }

        public bool CanWipe => _compare is not null;

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            var bounds = new RectangleF(0, 0, Width, Height);
            graphics.FillRectangle(Theme.Canvas, bounds);

            if (_image is null)
            {
                using var font = Theme.CaptionFont();
                var size = graphics.MeasureString(font, "Results appear here.");
                graphics.DrawText(font, Theme.OnCanvasMuted,
                    (Width - size.Width) / 2f, (Height - size.Height) / 2f, "Results appear here.");
                return;
            }

            var imageRect = _actualSize ? ActualRect(_image.Size) : FitInside(_image.Size, bounds);

            if (_wipe && _compare is not null)
            {
                // The compare image shows left of the divider and the result right of it, both placed the
                // same way - so the two stay registered and the only thing that moves is the seam.
                var seam = Math.Max(0, Math.Min(Width, Width * _wipeAt));

                graphics.SaveTransform();
                // Each half draws only inside its own strip, and the clip is reset before the next
                // step so the divider line is drawn unclipped.
                graphics.SetClip(new RectangleF(0, 0, seam, Height));
                graphics.DrawImage(_compare, _actualSize ? ActualRect(_compare.Size) : FitInside(_compare.Size, bounds));
                graphics.ResetClip();
                graphics.RestoreTransform();

                graphics.SaveTransform();
                graphics.SetClip(new RectangleF(seam, 0, Width - seam, Height));
                graphics.DrawImage(_image, imageRect);
                graphics.ResetClip();
                graphics.RestoreTransform();

                using var divider = new Pen(Theme.Accent, 2);
                graphics.DrawLine(divider, seam, 0, seam, Height);
                return;
            }

            graphics.DrawImage(_image, imageRect);
        }

        /// <summary>
        /// Centres the image at pixel size, then adds the pan; for example, a 400x300 image in a
        /// 300x300 control with no pan starts at (-50, 0), so the overflow is cut evenly on both
        /// sides.
        /// </summary>
        RectangleF ActualRect(Size image) => new(
            (Width - image.Width) / 2f + _pan.X,
            (Height - image.Height) / 2f + _pan.Y,
            image.Width, image.Height);

        /// <summary>
        /// Scales by the tighter axis, then centres; for example, 800x400 in 400x400 scales by 0.5
        /// to 400x200 at y 100. A zero or negative image size returns the target unchanged instead
        /// of dividing by it.
        /// </summary>
        static RectangleF FitInside(Size image, RectangleF target)
        {
            if (image.Width <= 0 || image.Height <= 0) return target;
            var scale = Math.Min(target.Width / image.Width, target.Height / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            return new RectangleF(
                target.X + (target.Width - width) / 2f,
                target.Y + (target.Height - height) / 2f,
                width, height);
        }

        void OnMouseDown(object sender, MouseEventArgs e)
        {
            Focus();
            _dragFrom = e.Location;
            _dragPanFrom = _pan;
            // In wipe mode a press jumps the seam straight to the pointer, so a click without a
            // drag still moves it.
            if (_wipe && _compare is not null)
            {
                // Falls back to the middle rather than dividing by a zero width.
                _wipeAt = Width <= 0 ? 0.5f : e.Location.X / Width;
                Invalidate();
            }
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Movement without a held press is ignored.
            if (_dragFrom is not { } from) return;

            if (_wipe && _compare is not null)
            {
                // Clamped to 0 to 1, so dragging outside the control pins the seam to an edge.
                _wipeAt = Width <= 0 ? 0.5f : Math.Max(0, Math.Min(1, e.Location.X / Width));
            }
            else if (_actualSize)
            {
                // The pan is the press-time pan plus the total pointer travel since the press; for
                // example, pan (10, 0), press at (100, 50) and pointer now at (130, 40) give pan
                // (40, -10).
                _pan = new PointF(_dragPanFrom.X + (e.Location.X - from.X), _dragPanFrom.Y + (e.Location.Y - from.Y));
            }
            else return;

            // Reached only when the seam or the pan changed; in fit mode without wipe the method
            // returns earlier with nothing to redraw.
            Invalidate();
        }
    }
}
