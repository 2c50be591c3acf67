using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using MelvoVo.PluginCore.Models;
using RhinoBitmap = System.Drawing.Bitmap;

namespace LormeTor.RhinoHost
{
    /// <summary>
    /// Captures Rhino viewports to PNG bytes, sized for the provider.
    ///
    /// Pure host code (needs Rhino.DLL).
    /// </summary>
    public static class ViewportCapture
    {
        // Provider size limits: 128-2048 px, on a 64 px grid.
        private const int MinDimension = 128;
        private const int MaxDimension = 2048;
        private const int DimensionMultiple = 64;

        public static CapturedView? CaptureActiveView(RhinoDoc doc, int width = 0, int height = 0, bool includeGrid = false)
        {
            RhinoView? view = doc?.Views?.ActiveView;
            if (view == null)
            {
                return null;
            }

            using (RhinoBitmap? bitmap = CaptureBitmap(view, includeGrid))
            {
                if (bitmap == null)
                {
                    return null;
                }

                (int outW, int outH) = width <= 0 || height <= 0
                    ? SnapToProviderGrid(bitmap.Width, bitmap.Height)
                    : (width, height);

                // ResizeTo always returns a new bitmap, even at the same size. That lets fitted
                // and bitmap be disposed separately.
                using (RhinoBitmap fitted = ResizeTo(bitmap, outW, outH))
                using (var png = new MemoryStream())
                {
                    fitted.Save(png, ImageFormat.Png);
                    return new CapturedView(png.ToArray(), outW, outH);
                }
            }
        }

        /// <summary>
        /// Captures one framing described by <paramref name="request"/>, rather than whatever viewport
        /// happens to be active - so a crowded single-viewport workflow can still hand over a useful
        /// set of angles without the user rotating by hand between each one.
        ///
        /// A named view restores that view at capture time, on a pushed viewport projection that is
        /// always popped again even if the render or save throws.
        /// </summary>
        public static CapturedView? Capture(RhinoDoc? doc, CaptureRequest? request)
        {
            if (doc == null || request == null)
            {
                return null;
            }

            RhinoView? view = request.View ?? doc.Views?.ActiveView;
            if (view == null)
            {
                return null;
            }

            RhinoViewport? viewport = view.ActiveViewport;
            bool projectionPushed = false;

            try
            {
                // An out-of-range index is ignored, and the viewport is captured as it currently
                // looks. The push comes before Restore so the pop puts back exactly what the
                // viewport showed.
                if (request.NamedViewIndex >= 0 && viewport != null && request.NamedViewIndex < doc.NamedViews.Count)
                {
                    viewport.PushViewProjection();
                    // The flag is set right after the push, so the finally block pops only a
                    // projection this call pushed.
                    projectionPushed = true;
                    doc.NamedViews.Restore(request.NamedViewIndex, viewport);
                }

                using (RhinoBitmap? bitmap = RenderBitmap(doc, view, request))
                {
                    if (bitmap == null)
                    {
                        return null;
                    }

                    (int outW, int outH) = request.Width <= 0 || request.Height <= 0
                        ? SnapToProviderGrid(bitmap.Width, bitmap.Height)
                        : (request.Width, request.Height);

                    using (RhinoBitmap fitted = ResizeTo(bitmap, outW, outH))
                    using (var png = new MemoryStream())
                    {
                        fitted.Save(png, ImageFormat.Png);
                        return new CapturedView(png.ToArray(), outW, outH)
                        {
                            SourceLabel = string.IsNullOrWhiteSpace(request.SourceLabel) ? viewport?.Name ?? string.Empty : request.SourceLabel,
                            DisplayModeName = request.DisplayMode?.LocalName ?? viewport?.DisplayMode?.LocalName ?? string.Empty,
                        };
                    }
                }
            }
            finally
            {
                if (projectionPushed)
                {
                    viewport?.PopViewProjection();
                }
            }
        }

        private static RhinoBitmap? RenderBitmap(RhinoDoc doc, RhinoView view, CaptureRequest request)
        {
            // An explicit size renders at that size. Otherwise the viewport's size is used, or
            // 1024x1024 when there is no active viewport. Either way the result is resized again
            // afterwards.
            Size size = request.Width > 0 && request.Height > 0
                ? new Size(request.Width, request.Height)
                : view.ActiveViewport?.Size ?? new Size(1024, 1024);

            if (!request.SelectedObjectsOnly)
            {
                return CaptureViewport(view, size, request);
            }

            // Capture never passes a null doc, so the two fallbacks are not reached through that
            // path.
            RhinoDoc? ownerDoc = doc ?? view.Document ?? RhinoDoc.ActiveDoc;
            var keepIds = new HashSet<Guid>();
            if (ownerDoc != null)
            {
                // Lights and grips are left out of the kept set.
                foreach (RhinoObject? selected in ownerDoc.Objects.GetSelectedObjects(false, false))
                {
                    if (selected == null)
                    {
                        continue;
                    }

                    keepIds.Add(selected.Id);
                    AddInstanceGeometryIds(selected, keepIds, 0);
                }
            }

            // Returns null with a message instead of an image of an empty scene.
            if (keepIds.Count == 0)
            {
                RhinoApp.WriteLine("MelvoVo: \"Selected objects only\" is on but nothing is selected. Select something and capture again.");
                return null;
            }

            // Enabled only for this capture. The finally block turns it off even when the capture
            // throws, so live viewports do not keep hiding objects.
            var conduit = new SelectedOnlyConduit(keepIds) { Enabled = true };
            try
            {
                return CaptureViewport(view, size, request);
            }
            finally
            {
                conduit.Enabled = false;

                if (conduit.Drawn == 0)
                {
                    // An empty image with no explanation looks like a failed capture, so say so at the
                    // one place a user is looking.
                    RhinoApp.WriteLine("MelvoVo: nothing was drawn for a selected-only capture, so the image is empty. Please report this with the object type.");
                }
            }
        }

        /// <summary>
        /// A block/instance is one RhinoObject whose geometry lives in its definition - the conduit
        /// sees the reference, and without this expansion the referenced parts would be suppressed.
        /// </summary>
        private static void AddInstanceGeometryIds(RhinoObject rhinoObject, HashSet<Guid> ids, int depth)
        {
            // Depth is capped at 16 nesting levels. Ids already added are not expanded again, so a
            // definition reached twice is walked once.
            if (depth >= 16 || rhinoObject is not Rhino.DocObjects.InstanceObject instance)
            {
                return;
            }

            Rhino.DocObjects.InstanceDefinition? definition = instance.InstanceDefinition;
            if (definition == null)
            {
                return;
            }

            foreach (RhinoObject? part in definition.GetObjects())
            {
                if (part == null || !ids.Add(part.Id))
                {
                    continue;
                }

                AddInstanceGeometryIds(part, ids, depth + 1);
            }
        }

        private static RhinoBitmap? CaptureViewport(RhinoView view, Size size, CaptureRequest request)
        {
            if (request.DisplayMode != null)
            {
                // This overload takes no grid flags, so IncludeGrid has no effect when a display
                // mode is given.
                return view.CaptureToBitmap(size, request.DisplayMode);
            }

            // The one flag switches the grid and both axis overlays on or off together.
            return view.CaptureToBitmap(size, request.IncludeGrid, request.IncludeGrid, request.IncludeGrid);
        }

        /// <summary>
        /// Picks a concrete <c>width x height</c> capture size for a tool's source-image input from the
        /// active viewport: the best-matching declared size, or the viewport snapped to the provider grid
        /// when there is no match or no active viewport.
        /// </summary>
        public static (int Width, int Height) ResolveTargetSize(
            RhinoDoc? doc, IReadOnlyList<WidthHeightOption>? declaredSizes)
        {
            RhinoView? view = doc?.Views?.ActiveView;
            RhinoViewport? viewport = view?.ActiveViewport;

            return ResolveTargetSize(viewport?.Size.Width ?? 0, viewport?.Size.Height ?? 0, declaredSizes);
        }

        /// <summary>
        /// Same decision as the <c>RhinoDoc</c> overload, but takes the source's own pixel size directly
        /// rather than reading it from the active viewport. See <c>WidthHeightOptions.BestMatch</c>.
        /// </summary>
        public static (int Width, int Height) ResolveTargetSize(
            int sourceWidth, int sourceHeight, IReadOnlyList<WidthHeightOption>? declaredSizes)
        {
            // Declared sizes take precedence. The grid snap is used only when there are none or
            // BestMatch finds nothing.
            if (declaredSizes != null && declaredSizes.Count > 0)
            {
                WidthHeightOption? best = WidthHeightOptions.BestMatch(declaredSizes, sourceWidth, sourceHeight);
                if (best != null)
                {
                    return (best.Width, best.Height);
                }
            }

            return SnapToProviderGrid(sourceWidth, sourceHeight);
        }

        /// <summary>
        /// Scales the longest side to the 2048px cap first (aspect-preserved), then rounds each
        /// dimension independently to the 64px grid, clamped to 128..2048 so a tiny viewport
        /// never produces a degenerate 0 or out-of-range request.
        /// </summary>
        internal static (int Width, int Height) SnapToProviderGrid(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return (MinDimension, MinDimension);
            }

            // Example: 3000x1500 scales by 2048/3000 to 2048x1024, which already sits on the grid.
            // 1000x700 needs no scale and snaps to 1024x704.
            double scale = 1.0;
            int longest = Math.Max(width, height);
            if (longest > MaxDimension)
            {
                scale = MaxDimension / (double)longest;
            }

            int snappedWidth = SnapDimension(width * scale);
            // Each side is rounded on its own, so the aspect ratio can shift slightly, as in
            // 1000x700 becoming 1024x704.
            int snappedHeight = SnapDimension(height * scale);
            return (snappedWidth, snappedHeight);
        }

        private static int SnapDimension(double value)
        {
            // Math.Round rounds halves to even. 96 gives 1.5, which rounds to 2, so 128. 160 gives
            // 2.5, which also rounds to 2, so 128.
            int snapped = (int)(Math.Round(value / DimensionMultiple) * DimensionMultiple);
            if (snapped < MinDimension)
            {
                return MinDimension;
            }

            if (snapped > MaxDimension)
            {
                return MaxDimension;
            }

            return snapped;
        }

        private static RhinoBitmap ResizeTo(RhinoBitmap source, int width, int height)
        {
            if (source.Width == width && source.Height == height)
            {
                // Clone's static type is Image even for a Bitmap source, which cannot convert back
                // to Bitmap implicitly - this is the only ResizeTo return path with that problem.
                return new RhinoBitmap(source);
            }

            // DrawImage stretches to the exact target size. The aspect ratio is not preserved
            // here.
            var destination = new RhinoBitmap(width, height);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(destination))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, width, height);
            }

            return destination;
        }

        private static RhinoBitmap? CaptureBitmap(RhinoView view, bool includeGrid)
        {
            return view.CaptureToBitmap(includeGrid, includeGrid, includeGrid);
        }

        /// <summary>
        /// One captured framing: the PNG bytes and the pixel size they were saved at.
        /// </summary>
        public sealed class CapturedView
        {
            public CapturedView(byte[] png, int width, int height)
            {
                Png = png;
                Width = width;
                Height = height;
            }

            public byte[] Png { get; }
            public int Width { get; }
            public int Height { get; }

            /// <summary>Which viewport/named view this came from, and its display mode.</summary>
            public string SourceLabel { get; set; } = string.Empty;
            public string DisplayModeName { get; set; } = string.Empty;
        }

        /// <summary>
        /// What to capture: an exact viewport (by <see cref="View"/>) or a named view restored onto
        /// it for the capture, a display mode, and the selected-only scope.
        /// <see cref="DisplayMode"/> null means no override: the viewport keeps its own display mode.
        /// </summary>
        public sealed class CaptureRequest
        {
            /// <summary>The viewport to render from; null falls back to the document's active view.</summary>
            public RhinoView? View { get; set; }
            /// <summary>Restored onto the viewport for this capture only (pushed then popped around the
            /// render), -1 to leave whatever the viewport is currently looking at.</summary>
            public int NamedViewIndex { get; set; } = -1;
            public DisplayModeDescription? DisplayMode { get; set; }
            public bool SelectedObjectsOnly { get; set; }
            public bool IncludeGrid { get; set; }
            /// <summary>0x0 auto-snaps to the provider grid; otherwise the exact output size.</summary>
            public int Width { get; set; }
            public int Height { get; set; }

            /// <summary>Carried through to the captured image; left empty, the viewport's name is used.</summary>
            public string SourceLabel { get; set; } = string.Empty;
        }

        /// <summary>
        /// A file-name-safe capture name built from the document's name and a timestamp.
        /// </summary>
        public static string BuildCaptureFileName(RhinoDoc doc, System.DateTime timestampUtc)
        {
            // A null or blank document name gives "untitled". The extension is stripped from the
            // name.
            string docName = string.IsNullOrWhiteSpace(doc?.Name) ? "untitled" : Path.GetFileNameWithoutExtension(doc.Name);
            // Invalid characters split the name, and empty pieces are dropped. A run of invalid
            // characters therefore becomes a single '-'.
            string safeDocName = string.Join(
                "-",
                docName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            // The timestamp is formatted as given, not converted, so callers pass UTC. The
            // fixed-width format sorts chronologically.
            return $"rhino-{safeDocName}-{timestampUtc:yyyyMMdd-HHmmss}.png";
        }
    }
}
