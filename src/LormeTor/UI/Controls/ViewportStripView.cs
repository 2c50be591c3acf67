using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using LormeTor.RhinoHost;
using Rhino;
using Rhino.Display;

namespace LormeTor.UI.Controls;

/// <summary>
/// The Create tab's viewport capture strip: a tile per recent viewport or named view, the latest
/// capture of the chosen one, and a Capture button that pins it into the tool's image field.
///
/// Which tiles show is <see cref="ViewportStripModel"/>'s decision; what they are is
/// <see cref="ViewportCatalog"/>'s; the pixels come from <see cref="ViewportCapture"/> at the size
/// <see cref="ResolveTargetSize"/> picks for the viewport.
/// </summary>
internal sealed class ViewportStripView : Panel
{
    private readonly ViewportStripModel _model = new();
    private readonly StackLayout _tiles;
    private readonly ImageSlot _preview;
    private readonly Button _capture;
    private List<CaptureSource> _sources = new();

    // Null follows Rhino's active viewport; a tile click picks one until it closes.
    private string? _chosenKey;
    private CaptureSource? _previewSource;
    private ViewportCapture.CapturedView? _last;

    public ViewportStripView()
    {
        _tiles = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, VerticalContentAlignment = VerticalAlignment.Center };

        _preview = new ImageSlot { Height = 120, EmptyText = "Pick a view to see what will be captured" };
        _preview.ViewRequested += (_, _) =>
        {
            if (_last is not null)
            {
                PreviewViewRequested?.Invoke(this, _last);
            }
        };
        _preview.RemoveRequested += (_, _) =>
            CaptureCleared?.Invoke(this, "Viewport capture cleared. The output size no longer follows the viewport.");

        _capture = new Button { Text = "Capture", ToolTip = "Take this view into the image field." };
        _capture.Click += (_, _) => Pinned?.Invoke(this, EventArgs.Empty);

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { _tiles, _preview, _capture },
        };

        // The tiles are filled from the active document right away, before any capture is asked
        // for.
        RefreshTiles(RhinoDoc.ActiveDoc);
    }

    /// <summary>The output size for a viewport of this pixel size, or null to capture at the viewport's own shape.</summary>
    public Func<int, int, (int w, int h)?>? ResolveTargetSize { get; set; }

    public bool ShowCaptureButton
    {
        get => _capture.Visible;
        set => _capture.Visible = value;
    }

    /// <summary>Whether <see cref="RequestCapture"/> captures; off while the strip is out of sight.</summary>
    public bool Live { get; set; }

    /// <summary>Raised with every new capture.</summary>
    public event EventHandler<ViewportCapture.CapturedView>? Captured;

    /// <summary>Raised when the user asks to pin the view into the image field.</summary>
    public event EventHandler? Pinned;

    /// <summary>Raised when the user asks to see the preview full size.</summary>
    public event EventHandler<ViewportCapture.CapturedView>? PreviewViewRequested;

    /// <summary>Raised with a message when a capture could not be made.</summary>
    public event EventHandler<string>? CaptureFailed;

    /// <summary>Raised with a message when the user clears the capture.</summary>
    public event EventHandler<string>? CaptureCleared;

    /// <summary>Recaptures the chosen view, when the strip is live.</summary>
    public void RequestCapture()
    {
        if (Live)
        {
            CaptureNow();
        }
    }

    /// <summary>A fresh capture of the chosen view, to pin; null (and reported) when there is none.</summary>
    public ViewportCapture.CapturedView? FrameToPin()
    {
        // Captures whether or not the strip is live. Pinning is always an explicit request.
        return CaptureNow();
    }

    public void ClearPreview()
    {
        _last = null;
        _previewSource = null;
        _preview.Image = null;
        _preview.Caption = string.Empty;
    }

    private ViewportCapture.CapturedView? CaptureNow()
    {
        // Re-reads the views first, so a view closed since the last refresh cannot be chosen.
        var doc = RhinoDoc.ActiveDoc;
        RefreshTiles(doc);

        var source = ChosenSource(doc);
        // A viewport is found by its key. A named view is captured through the active view, with
        // its index passed in the request.
        RhinoView? view = source is null ? null
            : source.Kind == CaptureSourceKind.Viewport ? ViewportCatalog.FindView(doc, source.Key)
            : doc?.Views?.ActiveView;
        if (source is null || view is null)
        {
            CaptureFailed?.Invoke(this, "There is no viewport to capture. Open a model view first.");
            return null;
        }

        try
        {
            var viewportSize = view.ActiveViewport.Size;
            var target = ResolveTargetSize?.Invoke(viewportSize.Width, viewportSize.Height);
            var capture = ViewportCapture.Capture(doc, new ViewportCapture.CaptureRequest
            {
                View = view,
                NamedViewIndex = source.Kind == CaptureSourceKind.NamedView ? NamedViewIndex(doc!, source.Label) : -1,
                Width = target?.w ?? 0,
                Height = target?.h ?? 0,
                SourceLabel = source.Label,
            });
            if (capture is null)
            {
                CaptureFailed?.Invoke(this, $"Rhino could not capture {source.Label}. Try again, or pick another view.");
                return null;
            }

            // Marked as recent before the tiles are redrawn, so the strip reflects this capture.
            _model.Touch(source.Key);
            RefreshTiles(doc);
            _last = capture;
            _previewSource = source;
            _preview.Image = new Bitmap(capture.Png);
            _preview.Caption = $"{source.DisplayLabel}, {capture.Width} x {capture.Height}";
            Captured?.Invoke(this, capture);
            return capture;
        }
        catch (Exception ex)
        {
            CaptureFailed?.Invoke(this, $"Could not capture {source.Label}: {ex.Message}");
            return null;
        }
    }

    private CaptureSource? ChosenSource(RhinoDoc? doc)
    {
        var activeView = doc?.Views?.ActiveView;
        // A tile choice overrides the active viewport. A key that is not among the current sources
        // yields null.
        var key = _chosenKey ?? (activeView is null ? null : ViewportCatalog.KeyFor(activeView));
        return _sources.FirstOrDefault(source => string.Equals(source.Key, key, StringComparison.Ordinal));
    }

    private static int NamedViewIndex(RhinoDoc doc, string name)
    {
        for (int i = 0; i < doc.NamedViews.Count; i++)
        {
            // Names match ordinally. Without a match the index is -1, the same value a viewport
            // capture passes.
            if (string.Equals(doc.NamedViews[i]?.Name, name, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Re-reads what Rhino offers and redraws the tiles: the strip's views, then the rest in a drop-down.</summary>
    private void RefreshTiles(RhinoDoc? doc)
    {
        _sources = ViewportCatalog.Viewports(doc).Concat(ViewportCatalog.NamedViews(doc)).ToList();
        var activeView = doc?.Views?.ActiveView;
        _model.Sync(_sources.Select(source => source.Key).ToList(), activeView is null ? null : ViewportCatalog.KeyFor(activeView));

        // A chosen view that has closed is dropped, so capture falls back to following the active
        // viewport.
        if (_chosenKey is not null && _sources.All(source => source.Key != _chosenKey))
        {
            _chosenKey = null;
        }

        // A preview of a view that has since closed stays, but says so.
        if (_previewSource is not null && !_previewSource.Closed && _sources.All(source => source.Key != _previewSource.Key))
        {
            _previewSource.Closed = true;
            if (_last is not null)
            {
                _preview.Caption = $"{_previewSource.DisplayLabel}, {_last.Width} x {_last.Height}";
            }
        }

        var chosen = ChosenSource(doc);
        var onStrip = _model.StripKeys();
        // The tiles are rebuilt from scratch on every refresh, which includes every capture.
        _tiles.Items.Clear();
        foreach (var source in _sources.Where(source => onStrip.Contains(source.Key)))
        {
            var tile = source == chosen ? new AccentButton() : new Button();
            tile.Text = source.DisplayLabel;
            tile.Click += (_, _) => Choose(source.Key);
            _tiles.Items.Add(tile);
        }

        if (_model.HiddenCount > 0)
        {
            var more = new DropDown { ToolTip = "Capture a view that is not on the strip." };
            // The first entry has an empty key and only labels the list. Picking it is ignored by
            // the check in the handler.
            more.Items.Add($"{_model.HiddenCount} more...", string.Empty);
            foreach (var source in _sources.Where(source => !onStrip.Contains(source.Key)))
            {
                more.Items.Add(source.DisplayLabel, source.Key);
            }

            // Set before the handler is attached, so building the list does not choose anything.
            more.SelectedIndex = 0;
            more.SelectedIndexChanged += (_, _) =>
            {
                if (!string.IsNullOrEmpty(more.SelectedKey))
                {
                    Choose(more.SelectedKey);
                }
            };
            _tiles.Items.Add(more);
        }
    }

    private void Choose(string key)
    {
        _chosenKey = key;
        _model.Touch(key);
        // Captures at once, even when the strip is not live, because a tile click is an explicit
        // request.
        CaptureNow();
    }
}
