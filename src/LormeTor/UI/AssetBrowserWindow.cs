using System;
using Eto.Forms;

namespace LormeTor.UI;

/// <summary>
/// A standard Eto window that parents to Rhino's own main window (via
/// <c>Owner</c>) so it cannot fall behind it, the way a floating Eto
/// window created outside any parent would.
/// </summary>
internal sealed class AssetBrowserWindow : Form
{
    private readonly PanelSession _session;
    private readonly AssetGridView _library;
    private readonly AssetGridView _uploads;
    private readonly TabControl _tabs;
    private readonly TabPage _libraryPage;
    private readonly TabPage _uploadsPage;

    /// <summary>
    /// The title needs _session, so it is set right after the assignment; ownership is attached
    /// before the window is shown.
    /// </summary>
    public AssetBrowserWindow(PanelSession session, AssetSource initial)
    {
        _session = session;
        RefreshTitle();

        ClientSize = new global::Eto.Drawing.Size(560, 680);
        MinimumSize = new global::Eto.Drawing.Size(420, 400);
        OwnByRhino();

        _library = new AssetGridView(session, AssetSource.Library, showActionBar: true, allowPopOut: false);
        _uploads = new AssetGridView(session, AssetSource.Uploads, showActionBar: true, allowPopOut: false);
        // Both grids feed a single event, so the caller does not care which tab the image came
        // from.
        _library.AssetChosen += (_, image) => UseAsInputRequested?.Invoke(this, image);
        _uploads.AssetChosen += (_, image) => UseAsInputRequested?.Invoke(this, image);

        _libraryPage = new TabPage { Text = "Library", Content = _library };
        _uploadsPage = new TabPage { Text = "Uploads", Content = _uploads };
        _tabs = new TabControl { Pages = { _libraryPage, _uploadsPage } };
        _tabs.SelectedPage = initial == AssetSource.Uploads ? _uploadsPage : _libraryPage;
        // Every tab switch reloads the tab now shown, so returning to a tab fetches fresh pages.
        _tabs.SelectedIndexChanged += (_, _) => ReloadSelected();

        Content = _tabs;

        // The first load waits for Shown rather than running during construction.
        Shown += (_, _) => ReloadSelected();
        _session.AccountChanged += OnAccountChanged;

        // Unsubscribing on close stops the session from holding this window. Disposing the grids
        // releases their own session handlers.
        Closed += (_, _) =>
        {
            _session.AccountChanged -= OnAccountChanged;
            _library.Dispose();
            _uploads.Dispose();
        };
    }

    public event EventHandler<InputImage>? UseAsInputRequested;

    /// <summary>
    /// Parents this window to Rhino's main window by setting Eto's
    /// <c>Window.Owner</c> through reflection to
    /// <c>Rhino.UI.RhinoEtoApp.MainWindow</c>, so it cannot fall behind it.
    /// </summary>
    private void OwnByRhino()
    {
        try
        {
            // If the property is not found, the window simply stays unowned.
            var mainWindowProp = typeof(Rhino.UI.RhinoEtoApp)
                .GetProperty("MainWindow", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var mainWindow = mainWindowProp?.GetValue(null);
            if (mainWindow is null)
            {
                return;
            }

            var ownerProp = typeof(Eto.Forms.Window).GetProperty("Owner");
            ownerProp?.SetValue(this, mainWindow);
        }
        catch (Exception ownerException)
        {
            // Parenting is best-effort; a top-level window still works, it may
            // just fall behind Rhino, so report it rather than failing silently.
            Rhino.RhinoApp.WriteLine(
                "MelvoVo: could not attach the library window to the Rhino frame, "
                + "so it may fall behind it. " + ownerException.Message);
        }
    }

    private void OnAccountChanged(object? sender, EventArgs e)
    {
        // AsyncInvoke runs the title update on the UI thread whatever thread raised the event.
        Eto.Forms.Application.Instance.AsyncInvoke(RefreshTitle);
    }

    private void RefreshTitle()
    {
        var name = _session.SelectedAccountName();
        Title = string.IsNullOrWhiteSpace(name)
            ? "MelvoVo library (signed out)"
            : $"MelvoVo library ({name})";
    }

    /// <summary>
    /// Changing the page here fires SelectedIndexChanged, which reloads that tab; selecting the
    /// current page again does not.
    /// </summary>
    public void Focus(AssetSource source)
    {
        _tabs.SelectedPage = source == AssetSource.Uploads ? _uploadsPage : _libraryPage;
        BringToFront();
    }

    private void ReloadSelected()
    {
        if (ReferenceEquals(_tabs.SelectedPage, _libraryPage))
        {
            // Not awaited. LoadPageAsync reports its own failures in the grid.
            _ = _library.ReloadAsync();
        }
        else if (ReferenceEquals(_tabs.SelectedPage, _uploadsPage))
        {
            _ = _uploads.ReloadAsync();
        }
    }
}
