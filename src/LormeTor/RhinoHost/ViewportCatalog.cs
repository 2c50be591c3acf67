using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects.Tables;

namespace LormeTor.RhinoHost
{
    /// <summary>
    /// What a capture strip tile can capture from: a live viewport (captured from whatever it is
    /// currently looking at) or a named view (restored onto a viewport at capture time).
    ///
    /// <see cref="Key"/> identifies it independently of its position in the list.
    /// </summary>
    internal sealed class CaptureSource
    {
        public CaptureSource(CaptureSourceKind kind, string key, string label)
        {
            Kind = kind;
            Key = key;
            Label = label;
        }

        public CaptureSourceKind Kind { get; }

        /// <summary>Stable identity: a viewport's <c>ActiveViewportID</c> guid or "named:" plus a named view's name.</summary>
        public string Key { get; }

        public string Label { get; }
        public bool Closed { get; set; }

        public string DisplayLabel
        {
            get
            {
                return Closed ? Label + " (closed)" : Label;
            }
        }
    }

    /// <summary>
    /// Reads the document's viewports and named views into <see cref="CaptureSource"/> entries for
    /// the panel's strip, and resolves a viewport's key back to a live view.
    ///
    /// Pure host code (needs Rhino.DLL), same as ViewportCapture.
    /// </summary>
    internal static class ViewportCatalog
    {
        public static string KeyFor(RhinoView view)
        {
            // Keyed on the active viewport's id, not its label, so renaming a viewport keeps its
            // key.
            return view.ActiveViewportID.ToString();
        }

        public static string KeyForNamedView(string name)
        {
            // The prefix keeps named-view keys apart from viewport keys, which are guid strings.
            return "named:" + name;
        }

        public static IReadOnlyList<CaptureSource> Viewports(RhinoDoc? doc)
        {
            var sources = new List<CaptureSource>();
            // Only model views are listed. Layout views never become strip sources.
            RhinoView[]? views = doc?.Views?.GetViewList(ViewTypeFilter.Model);
            if (views == null)
            {
                return sources;
            }

            foreach (RhinoView view in views)
            {
                string? label = view.ActiveViewport?.Name;
                sources.Add(new CaptureSource(
                    CaptureSourceKind.Viewport,
                    KeyFor(view),
                    string.IsNullOrWhiteSpace(label) ? "Viewport" : label));
            }

            return sources;
        }

        public static IReadOnlyList<CaptureSource> NamedViews(RhinoDoc? doc)
        {
            var sources = new List<CaptureSource>();
            NamedViewTable? names = doc?.NamedViews;
            if (names == null)
            {
                return sources;
            }

            for (int i = 0; i < names.Count; i++)
            {
                // Blank names are skipped because their key would be just "named:".
                string? name = names[i]?.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Two named views with the same name get the same key.
                sources.Add(new CaptureSource(CaptureSourceKind.NamedView, KeyForNamedView(name), name));
            }

            return sources;
        }

        public static RhinoView? FindView(RhinoDoc? doc, string key)
        {
            RhinoView[]? views = doc?.Views?.GetViewList(ViewTypeFilter.Model);
            if (views == null)
            {
                return null;
            }

            foreach (RhinoView view in views)
            {
                // Ordinal comparison against viewport keys only. A named-view key never matches
                // and returns null.
                if (string.Equals(KeyFor(view), key, StringComparison.Ordinal))
                {
                    return view;
                }
            }

            return null;
        }

        public static IReadOnlyList<DisplayModeDescription> DisplayModes()
        {
            try
            {
                // Any failure or null from Rhino gives an empty list instead of an exception.
                return DisplayModeDescription.GetDisplayModes() ?? Array.Empty<DisplayModeDescription>();
            }
            catch (Exception)
            {
                return Array.Empty<DisplayModeDescription>();
            }
        }
    }
}
