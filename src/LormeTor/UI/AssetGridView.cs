/*
 * Shows one remote collection of assets in a scrolling thumbnail grid and turns a chosen tile into
 * an input image. The constructor builds the layout once and subscribes to session events.
 * ReloadAsync clears state and fetches the first page, and OnScroll asks for further pages through
 * LoadNextPageAsync while a cursor remains. Pages, session-result changes and job changes all
 * funnel into RebuildGrid, which rebuilds the tile list from stored state and restores the
 * selection by key. A generation counter shared by ReloadAsync and LoadPageAsync lets a superseded
 * request drop its result. Tile actions, activation and the action bar's buttons converge on
 * Activate, SaveSelectedAsync and SendSelectedAsync.
 */
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Api;
using LormeTor.Jobs;
using LormeTor.UI.Controls;

namespace LormeTor.UI;

/// <summary>
/// One source of previously made assets, shown as a grid of previews: either the library (everything made
/// on the site) or the uploads (what you have uploaded). The library can also carry this work session's
/// results and pending renders at its head.
///
/// One layout serves every host: an optional pop-out row, the filters or upload button, a tall scrolling
/// grid and an optional action row along the bottom. A choice made here goes through
/// <see cref="InputImage.FromLibrary"/>/<see cref="InputImage.FromUpload"/> and is raised as
/// <see cref="AssetChosen"/>.
///
/// Library items are grouped by when they were created: Today, Yesterday, or a date for the older.
/// Uploads are grouped by whether they belong to the active document. Further pages append, so your
/// scroll position stays put.
/// </summary>
internal sealed class AssetGridView : Panel
{
    /// <summary>
    /// These strings are both the labels ActionsForTile returns and the cases OnCellAction switches
    /// on, so editing one constant changes both sides together.
    /// </summary>
    private const string UseAction = "Use";
    private const string SaveAction = "Save";
    private const string ViewAction = "View";
    private const string InsertAction = "Insert";

    private readonly PanelSession _session;
    private readonly AssetSource _source;
    private readonly ThumbnailGrid _grid;
    private readonly Scrollable _scroll;
    private readonly Panel _actionBar;
    private readonly Label _detail;
    private readonly Panel _loadingBar;
    private readonly Button _view = new();
    private readonly Button _send = new();
    private Button? _useAsInput;

    private Panel? _bodyHost;
    private Control? _signedInBody;
    private Control? _signedOutBody;

    /// <summary>
    /// Cursor for the next page. LoadPageAsync passes null to get the first page and stores null
    /// again once the server reports no more, which is what stops OnScroll from asking.
    /// </summary>
    private string? _nextCursor;
    /// <summary>
    /// True while a page request is in flight. LoadPageAsync clears it in its finally block only
    /// when the request is still current.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented by every ReloadAsync. A page request remembers the value it started with and
    /// ignores its result, its error and its cleanup once the value has moved on.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Taken from showActionBar, so only hosts with the action bar list this session's pending
    /// renders and results ahead of the library.
    /// </summary>
    private readonly bool _showSessionResults;
    private readonly bool _allowPopOut;

    // The library and the uploads are two distinct payload shapes, so each keeps its own list. The grid
    // renders from thumbnail items built on demand, so the only thing carried per gallery is the loaded
    // page and where the next one starts.
    private readonly List<LibraryItem> _libraryItems = new();
    private readonly List<UploadItem> _uploadItems = new();

    // The filter bar is Library only: Uploads is your own files and carries no metadata to filter on.
    // Two copies of each value, because the one behind the grid has to stay put while you are nudging the
    // controls for the next search.
    private readonly DropDown _toolFilter = new() { ToolTip = "Narrow to one tool." };
    private readonly DropDown _modelFamilyFilter;
    private readonly DropDown _mediaFilter;
    private readonly DropDown _aspectFilter;
    private readonly DropDown _resolutionFilter;
    private readonly DropDown _dateFilter;
    private readonly DropDown _favouritesFilter;
    private readonly Button _clearFilters = new() { Text = "Clear all", Enabled = false };
    private readonly Label _filterHeader = new() { Text = "Filters" };
    /// <summary>
    /// _draft follows the controls as they change, and _filters is what the last search used.
    /// ApplyFilters copies one into the other with Clone, so later edits to the draft do not leak
    /// into the applied set.
    /// </summary>
    private LibraryFilters _draft = new();
    private LibraryFilters _filters = new();

    /// <summary>
    /// source picks library or uploads. showActionBar turns on per-tile actions, the bottom bar and
    /// session results. allowPopOut adds the pop-out row.
    /// </summary>
    public AssetGridView(PanelSession session, AssetSource source, bool showActionBar, bool allowPopOut = false)
    {
        _session = session;
        _source = source;
        _allowPopOut = allowPopOut;

        _grid = new ThumbnailGrid
        {
            ShowCaptions = false,
            EmptyMessage = source == AssetSource.Library ? "Nothing generated yet." : "No uploads yet."
        };

        // Per-tile actions are offered only where the action bar is shown; the picker's own gallery
        // leaves them unset.
        if (showActionBar)
        {
            _grid.ActionsFor = ActionsForTile;
        }

        _grid.ActionInvoked += OnCellAction;
        // Every selection change rewrites the detail line and shows or hides the action buttons to
        // match the new tile.
        _grid.SelectionChanged += (_, _) => RefreshActionBar();
        _grid.ItemActivated += (_, item) => Activate(item);
        _grid.ImageNeeded += OnImageNeeded;

        _scroll = new Scrollable
        {
            Content = _grid,
            ExpandContentWidth = true,
            Border = BorderType.Line
        };
        // Paging is driven from the scroll container, not the grid.
        _scroll.Scroll += OnScroll;

        _loadingBar = new Panel
        {
            Visible = false,
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Spinner { Enabled = true, Size = new Eto.Drawing.Size(14, 14) },
                    new Label
                    {
                        Text = source == AssetSource.Library ? "Loading your library..." : "Loading your uploads...",
                        TextColor = Theme.Muted,
                        Font = SystemFonts.Default(7.5f)
                    }
                }
            }
        };

        _detail = new Label
        {
            TextColor = Theme.Muted,
            Font = SystemFonts.Default(7.5f),
            Wrap = WrapMode.Word
        };

        _actionBar = new Panel { Visible = false, Content = BuildActionBar() };

        // The "All tools" entry has an empty key, which is stored as null so the draft carries no
        // tool restriction.
        _toolFilter.SelectedIndexChanged += (_, _) =>
        {
            _draft.ToolId = string.IsNullOrEmpty(_toolFilter.SelectedKey) ? null : _toolFilter.SelectedKey;
            RefreshFilterHeader();
        };
        // Each setter lambda writes to whatever object _draft holds when it runs, so after
        // ResetFilters swaps in a new LibraryFilters the controls keep writing into the new draft.
        _modelFamilyFilter = TagDropDown("Narrow to one model family.", value => _draft.ModelFamilyToolTagId = value);
        _mediaFilter = TagDropDown("Narrow to one media type.", value => _draft.MediaToolTagId = value);
        _aspectFilter = ChoiceDropDown(LibraryFilterChoices.Aspects, value => _draft.AspectRatio = value);
        _resolutionFilter = ChoiceDropDown(LibraryFilterChoices.Resolutions, value => _draft.Resolution = value);
        _dateFilter = ChoiceDropDown(LibraryFilterChoices.DateWindows, value => _draft.WithinDays = value);
        _favouritesFilter = ChoiceDropDown(LibraryFilterChoices.Favorites, value => _draft.Favorited = value);
        _clearFilters.Click += (_, _) => ClearFilters();

        // Rows go in this order: the pop-out row, the filters or upload button, the loading bar,
        // the grid and the action bar. The grid is the only row given the stretch flag, so it
        // takes the spare height.
        var popOutRow = BuildPopOutRow();

        var rows = new List<StackLayoutItem>();
        if (popOutRow is not null)
        {
            rows.Add(new StackLayoutItem(popOutRow, false));
        }
        var filterRow = BuildFilterRow();
        if (filterRow is not null)
        {
            rows.Add(new StackLayoutItem(filterRow, false));
        }
        rows.Add(new StackLayoutItem(_loadingBar, false));
        rows.Add(new StackLayoutItem(_scroll, true));
        if (showActionBar)
        {
            rows.Add(new StackLayoutItem(_actionBar, false));
        }

        var signedInLayout = new StackLayout
        {
            Padding = new Padding(8),
            Spacing = 6,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        foreach (var item in rows)
        {
            signedInLayout.Items.Add(item);
        }

        // _bodyHost swaps between this layout and a signed-out view; RefreshSignedInState decides
        // which one is shown.
        _signedInBody = signedInLayout;
        _bodyHost = new Panel();
        Content = _bodyHost;

        _showSessionResults = showActionBar;
        RefreshSignedInState();

        // Dispose removes all four handlers, including the ones this constructor subscribes only
        // for the library or only with the action bar.
        session.AccountChanged += OnAccountChanged;
        if (source == AssetSource.Library)
        {
            session.CurationChanged += OnCurationChanged;
        }

        if (_showSessionResults && source == AssetSource.Library)
        {
            session.SessionResultsChanged += OnSessionResultsChanged;
            session.Jobs.JobChanged += OnJobChanged;
        }
    }

    /// <summary>
    /// The work runs through AsyncInvoke on the UI thread. It swaps the body first, then drops both
    /// lists, the cursor, the tiles and the filter state, and reloads only if someone is now signed
    /// in.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            RefreshSignedInState();
            _libraryItems.Clear();
            _uploadItems.Clear();
            _nextCursor = null;
            _grid.SetItems(Array.Empty<ThumbnailItem>());
            ResetFilters();
            RefreshToolFilter();
            if (_session.IsSignedIn)
            {
                ReloadAsync();
            }
        });
    }

    // The tool and tag lists can change while this view is open, so the drop-downs are rebuilt from them.
    private void OnCurationChanged(object? sender, EventArgs e)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            RefreshToolFilter();
            RefreshTagFilters();
        });
    }

    /// <summary>
    /// Rebuilding needs no request: pending renders and session results are read fresh from the
    /// session on each rebuild.
    /// </summary>
    private void OnSessionResultsChanged(object? sender, EventArgs e)
        => Application.Instance.AsyncInvoke(RebuildGrid);

    private void OnJobChanged(object? sender, GenerationJob job)
        => Application.Instance.AsyncInvoke(RebuildGrid);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _session.AccountChanged -= OnAccountChanged;
            _session.CurationChanged -= OnCurationChanged;
            _session.SessionResultsChanged -= OnSessionResultsChanged;
            _session.Jobs.JobChanged -= OnJobChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>Raised when the user has selected an image, ready to be handed to whatever asked for one.</summary>
    public event EventHandler<InputImage>? AssetChosen;

    /// <summary>Raised when the user asks for this gallery to open in its own window.</summary>
    public event EventHandler? PopOutRequested;

    /// <summary>Raised when a sign-in from this gallery has finished; with nobody listening, the account change is announced.</summary>
    public event EventHandler? SignedIn;

    /// <summary>
    /// While the account is still being resolved, the signed-in layout stays up. The signed-out
    /// view is created on first need and then reused.
    /// </summary>
    public void RefreshSignedInState()
    {
        if (_bodyHost is null)
        {
            return;
        }

        if (_session.IsSignedIn || _session.IsResolvingAccount)
        {
            _bodyHost.Content = _signedInBody;
            return;
        }

        if (_signedOutBody is null)
        {
            var signedOut = new SignedOutView(
                _session,
                _source == AssetSource.Library
                    ? "Sign in to browse everything you have generated, and to reuse any of it as the input for a new render."
                    : "Sign in to reuse your uploaded images, and to keep your Rhino viewport captures for later.");

            signedOut.SignedIn += (_, _) =>
            {
                // With no listener on SignedIn, the session announces the account change itself,
                // which comes back here through OnAccountChanged and reloads the grid.
                if (SignedIn is null) _session.RaiseAccountChanged();
                else SignedIn(this, EventArgs.Empty);
            };
            _signedOutBody = signedOut;
        }

        _bodyHost.Content = _signedOutBody;
    }

    /// <summary>
    /// Returns null for no selection, for session results, for pending jobs and for non-image
    /// library items. The tile's current bitmap, which may still be null, goes along as the
    /// preview.
    /// </summary>
    public InputImage? SelectedAsset()
    {
        if (_grid.Selected is not { } item)
        {
            return null;
        }

        // Session results are fetched separately, and pending renders have nothing to hand over.
        return item.Tag switch
        {
            SessionResult => null,
            LibraryItem library => library.IsImage ? InputImage.FromLibrary(library, item.Image) : null,
            UploadItem upload => InputImage.FromUpload(upload, item.Image),
            _ => null
        };
    }

    /// <summary>Clears the loaded pages, then loads the first page.</summary>
    public async Task ReloadAsync()
    {
        // The generation is bumped before anything is cleared, so a page still in flight from the
        // previous search is discarded when it returns. "Loading..." replaces the empty message
        // until LoadPageAsync's finally block puts it back.
        RefreshSignedInState();

        if (!_session.IsSignedIn)
        {
            return;
        }

        var generation = ++_generation;
        _grid.EmptyMessage = "Loading...";
        _nextCursor = null;
        _libraryItems.Clear();
        _uploadItems.Clear();
        _grid.SetItems(Array.Empty<ThumbnailItem>());

        await LoadPageAsync(generation).ConfigureAwait(true);
    }

    private Task LoadNextPageAsync()
    {
        // Skips while a request is running, and otherwise continues the current generation from
        // the stored cursor.
        return _loading ? Task.CompletedTask : LoadPageAsync(_generation);
    }

    private async Task LoadPageAsync(int generation)
    {
        if (!_session.IsSignedIn)
        {
            return;
        }

        _loading = true;
        _loadingBar.Visible = true;

        try
        {
            if (_source == AssetSource.Library)
            {
                // Pages of 24 are requested with the applied filters, not the draft, so unapplied
                // control changes do not affect paging.
                var page = await _session.Client.GetLibraryAsync(24, _nextCursor, _filters).ConfigureAwait(true);
                // The await may finish after a reload has started; a stale page must not be
                // appended to the new list.
                if (generation != _generation)
                {
                    return;
                }

                _libraryItems.AddRange(page.Data);
                // The cursor is kept only while the server says more pages exist.
                _nextCursor = page.HasMore ? page.NextCursor : null;
            }
            else
            {
                var page = await _session.Client.GetUploadsAsync(24, _nextCursor).ConfigureAwait(true);
                if (generation != _generation)
                {
                    return;
                }

                _uploadItems.AddRange(page.Data);
                _nextCursor = page.HasMore ? page.NextCursor : null;
            }

            // Rebuilds every tile from all pages so far. Since new pages are appended to the end,
            // earlier tiles keep their place.
            RebuildGrid();
        }
        catch (Exception ex)
        {
            if (generation != _generation)
            {
                return;
            }

            // The action bar is forced visible so the error shows even when nothing is selected.
            _detail.Text = "Could not load: " + ex.Message;
            _actionBar.Visible = true;
            Rhino.RhinoApp.WriteLine($"MelvoVo: loading {_source} failed. {ex}");
        }
        finally
        {
            // Only the current generation resets the flags. A stale request leaves them for the
            // newer one that owns them.
            if (generation == _generation)
            {
                _loading = false;
                _loadingBar.Visible = false;
                _grid.EmptyMessage = _source == AssetSource.Library ? "Nothing generated yet." : "No uploads yet.";
                _grid.Invalidate();
            }
        }
    }

    // The grid has no idea how far down the page it is, so the window decides when another page is due.
    private void OnScroll(object? sender, ScrollEventArgs e)
    {
        if (_nextCursor is null || _loading)
        {
            return;
        }

        // Loads when less than one viewport of content lies below the visible area. With a grid
        // 3000 high and a viewport of 600, scrolling to Y 1900 leaves 3000 - 2500 = 500, which is
        // under 600, so a page is requested. At Y 1700 it leaves 700, so nothing happens.
        if (_grid.Height - (e.ScrollPosition.Y + _scroll.Height) < _scroll.Height)
        {
            _ = LoadNextPageAsync();
        }
    }

    /// <summary>
    /// SetItems replaces every tile, so the selection is saved by key first and selected again
    /// afterwards.
    /// </summary>
    private void RebuildGrid()
    {
        var selectedKey = _grid.Selected?.Key;

        var items = new List<ThumbnailItem>();
        // Tile order is pending renders first, then this session's results, then the stored pages.
        if (_source == AssetSource.Library && _showSessionResults)
        {
            items.AddRange(
                _session.Jobs.Jobs.Where(job => !job.IsTerminal).Select(BuildPendingItem));
            items.AddRange(_session.SessionResults.Select(BuildSessionItem));
        }

        items.AddRange(_source == AssetSource.Library
            ? _libraryItems.Select(BuildLibraryItem)
            : _uploadItems.Select(BuildUploadItem));

        _grid.SetItems(items);

        if (selectedKey is not null)
        {
            _grid.SelectKey(selectedKey);
        }
    }

    /// <summary>
    /// Pending tiles are keyed "pending:" plus the job's start time in ticks and carry the job
    /// itself as Tag. ActionsForTile, RefreshActionBar and Activate each test for that Tag.
    /// </summary>
    private ThumbnailItem BuildPendingItem(GenerationJob job)
        => new($"pending:{job.StartedUtc.Ticks}", "This session", "Generating...", job);

    private ThumbnailItem BuildSessionItem(SessionResult result)
        => new(result.Key, "This session", result.Label, result) { Image = result.Preview };

    /// <summary>
    /// A cached thumbnail is used straight away. Otherwise the tile holds only ImageUrl, and the
    /// grid asks for the bitmap through OnImageNeeded.
    /// </summary>
    private ThumbnailItem BuildLibraryItem(LibraryItem item)
        => new(item.Id, SectionForDate(item.Created), item.ToolId ?? string.Empty, item)
        {
            ImageUrl = item.DrawablePreviewUrl,
            Image = _session.Thumbnails.TryGet(item.Id)
        };

    private ThumbnailItem BuildUploadItem(UploadItem item)
        => new(item.Id, SectionForUpload(item), item.Name ?? string.Empty, item)
        {
            ImageUrl = item.PreviewUrl,
            Image = _session.Thumbnails.TryGet(item.Id)
        };

    /// <summary>
    /// With document "Bracket.3dm" the stem is "Bracket", so an upload named "bracket-view1.png"
    /// matches case-insensitively and is listed under "From this document".
    /// </summary>
    private string SectionForUpload(UploadItem item)
    {
        var active = Rhino.RhinoDoc.ActiveDoc?.Name;
        if (string.IsNullOrWhiteSpace(active))
        {
            return "All uploads";
        }

        // An upload belongs to this document when its name contains the document's name. Unsaved
        // documents have no name.
        var stem = System.IO.Path.GetFileNameWithoutExtension(active);
        return !string.IsNullOrWhiteSpace(stem) && (item.Name ?? string.Empty).IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0
            ? "From this document"
            : "All uploads";
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC, then converted to local time before it is
    /// compared with local today. Text that cannot be parsed goes under "Earlier", and older dates
    /// use the current culture's month names.
    /// </summary>
    private static string SectionForDate(string isoDate)
    {
        if (!DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
        {
            return "Earlier";
        }

        var date = utc.ToLocalTime().Date;
        if (date == DateTime.Today)
        {
            return "Today";
        }

        return date == DateTime.Today.AddDays(-1) ? "Yesterday" : date.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Items without a URL have nothing to fetch. The cache is keyed by the tile key, and a null
    /// result leaves the tile blank. Invalidate repaints once the bitmap arrives.
    /// </summary>
    private async void OnImageNeeded(object? sender, ThumbnailItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ImageUrl))
        {
            return;
        }

        var image = await _session.Thumbnails.GetAsync(item.Key, item.ImageUrl).ConfigureAwait(true);
        if (image is null)
        {
            return;
        }

        item.Image = image;
        _grid.Invalidate();
    }

    private Control? BuildPopOutRow()
    {
        if (!_allowPopOut)
        {
            return null;
        }

        var popOut = new Button
        {
            Text = "Open in a window",
            Image = Icons.OpenInNew(14, SystemColors.ControlText),
            ImagePosition = ButtonImagePosition.Left,
            ToolTip = _source == AssetSource.Library
                ? "Show your library beside the panel, so you can fill an image field without leaving the form."
                : "Show your uploads beside the panel, so you can fill an image field without leaving the form."
        };
        popOut.Click += (_, _) => PopOutRequested?.Invoke(this, EventArgs.Empty);

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Items = { new StackLayoutItem(popOut) }
        };
    }

    /// <summary>
    /// Uploads get only an upload button. The library gets an expander that starts collapsed, and
    /// its tool list comes from the session's tools as they stand at construction.
    /// </summary>
    private Control? BuildFilterRow()
    {
        if (_source == AssetSource.Uploads)
        {
            var upload = new Button { Text = "Upload from disk..." };
            upload.Click += (_, _) => UploadFromDiskAsync();
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items = { new StackLayoutItem(upload, true) }
            };
        }

        // The empty key marks "All tools", and ResetFilters selects it again by that key.
        _toolFilter.Items.Add("All tools", string.Empty);
        foreach (var tool in _session.Tools)
        {
            _toolFilter.Items.Add(tool.Name, tool.Id);
        }
        _toolFilter.SelectedIndex = 0;
        RefreshTagFilters();

        var apply = new Button { Text = "Apply" };
        apply.Click += (_, _) => ApplyFilters();

        var panel = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Padding = new Padding(0, 4, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                FilterRow("Tool", _toolFilter),
                FilterRow("Model family", _modelFamilyFilter),
                FilterRow("Media", _mediaFilter),
                FilterRow("Aspect ratio", _aspectFilter),
                FilterRow("Resolution", _resolutionFilter),
                FilterRow("Created", _dateFilter),
                FilterRow("Favorites", _favouritesFilter),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Items = { new StackLayoutItem(apply, true), _clearFilters }
                }
            }
        };

        _filterHeader.Text = FilterHeader();

        return new Expander
        {
            Header = _filterHeader,
            Expanded = false,
            Content = panel
        };
    }

    /// <summary>
    /// The fixed label width of 84 lines the drop-downs up in a column across rows.
    /// </summary>
    private static Control FilterRow(string label, Control control)
    {
        var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5, VerticalContentAlignment = VerticalAlignment.Center };
        row.Items.Add(new StackLayoutItem(new Label { Text = label, Width = 84, TextColor = Theme.Muted, Font = SystemFonts.Default(7.5f) }));
        row.Items.Add(new StackLayoutItem(control, true));
        return row;
    }

    /// <summary>
    /// Items are added by label only, so a selection maps back to its value through its index into
    /// choices. The first choice is selected before the handler is attached, so building the
    /// control writes nothing into the draft. An index out of range, such as -1, is ignored.
    /// </summary>
    private DropDown ChoiceDropDown<T>(IReadOnlyList<FilterChoice<T>> choices, Action<T> onChange)
    {
        var dropDown = new DropDown();
        foreach (var choice in choices)
        {
            dropDown.Items.Add(choice.Label);
        }
        dropDown.SelectedIndex = 0;

        dropDown.SelectedIndexChanged += (_, _) =>
        {
            var index = dropDown.SelectedIndex;
            if (index < 0 || index >= choices.Count)
            {
                return;
            }

            onChange(choices[index].Value);
            RefreshFilterHeader();
        };

        return dropDown;
    }

    // Drop-downs address a choice by its Key, which Tag cannot: SelectedValue returns the item's own Text
    // (labels here), so matching that against a stored id silently matches nothing.
    private DropDown TagDropDown(string toolTip, Action<string?> onChange)
    {
        var dropDown = new DropDown { ToolTip = toolTip };
        dropDown.SelectedIndexChanged += (_, _) =>
        {
            onChange(string.IsNullOrEmpty(dropDown.SelectedKey) ? null : dropDown.SelectedKey);
            RefreshFilterHeader();
        };
        return dropDown;
    }

    /// <summary>
    /// The tool list is rebuilt from the session, then the previous tool is selected again by key,
    /// with the empty key standing for "All tools".
    /// </summary>
    private void RefreshToolFilter()
    {
        if (_source != AssetSource.Library)
        {
            return;
        }

        var previous = _toolFilter.SelectedKey;
        _toolFilter.Items.Clear();
        _toolFilter.Items.Add("All tools", string.Empty);
        foreach (var tool in _session.Tools)
        {
            _toolFilter.Items.Add(tool.Name, tool.Id);
        }
        _toolFilter.SelectedKey = string.IsNullOrEmpty(previous) ? string.Empty : previous;
    }

    /// <summary>
    /// Only the library has these drop-downs populated.
    /// </summary>
    private void RefreshTagFilters()
    {
        if (_source != AssetSource.Library)
        {
            return;
        }

        FillTagDropDown(_modelFamilyFilter, "MODEL_FAMILY", "Any model family", "Model families unavailable");
        FillTagDropDown(_mediaFilter, "MEDIA", "Any media type", "Media types unavailable");
    }

    /// <summary>
    /// The previous key is read before clearing, so an existing choice survives a refresh when its
    /// tag is still listed.
    /// </summary>
    private void FillTagDropDown(DropDown dropDown, string type, string anyLabel, string missingLabel)
    {
        var previous = dropDown.SelectedKey;
        var tags = _session.ToolTagsOfType(type);

        dropDown.Items.Clear();

        // An empty list is not an empty result: the tags could not be loaded. Without this, a filter
        // locked at "Any" would look as if the filter had been silently dropped.
        if (tags.Count == 0)
        {
            dropDown.Items.Add(missingLabel, string.Empty);
            dropDown.SelectedIndex = 0;
            dropDown.Enabled = false;
            return;
        }

        dropDown.Items.Add(anyLabel, string.Empty);
        foreach (var tag in tags)
        {
            dropDown.Items.Add(ToolTagTypes.DisplayName(tag), tag.Id);
        }
        dropDown.Enabled = true;
        dropDown.SelectedKey = string.IsNullOrEmpty(previous) ? string.Empty : previous;
    }

    /// <summary>
    /// Nothing happens when the draft already matches the applied filters, so pressing Apply twice
    /// does not reload.
    /// </summary>
    private void ApplyFilters()
    {
        if (_draft.Equals(_filters))
        {
            return;
        }

        _filters = _draft.Clone();
        RefreshFilterHeader();
        ReloadAsync();
    }

    /// <summary>
    /// With nothing set in either copy, there is nothing to clear and no reload.
    /// </summary>
    private void ClearFilters()
    {
        if (!_draft.IsActive && !_filters.IsActive)
        {
            return;
        }

        ResetFilters();
        ReloadAsync();
    }

    /// <summary>
    /// Disabled tag drop-downs hold only their "unavailable" placeholder, so they are left alone.
    /// Resetting the controls writes into the old draft, and both copies are then replaced with
    /// empty filters.
    /// </summary>
    private void ResetFilters()
    {
        if (_source != AssetSource.Library)
        {
            return;
        }

        _toolFilter.SelectedKey = string.Empty;
        if (_modelFamilyFilter.Enabled) { _modelFamilyFilter.SelectedKey = string.Empty; }
        if (_mediaFilter.Enabled) { _mediaFilter.SelectedKey = string.Empty; }
        _aspectFilter.SelectedIndex = 0;
        _resolutionFilter.SelectedIndex = 0;
        _dateFilter.SelectedIndex = 0;
        _favouritesFilter.SelectedIndex = 0;
        _draft = new LibraryFilters();
        _filters = new LibraryFilters();
        RefreshFilterHeader();
    }

    /// <summary>
    /// Two applied filters with a draft that differs read "Filters (2), not applied". With nothing
    /// applied and no edits, the header is just "Filters".
    /// </summary>
    private string FilterHeader()
    {
        var header = _filters.ActiveCount == 0 ? "Filters" : $"Filters ({_filters.ActiveCount})";
        return _draft.Equals(_filters) ? header : header + ", not applied";
    }

    private void RefreshFilterHeader()
    {
        _filterHeader.Text = FilterHeader();
        // Clear stays enabled while either copy has a filter, so draft-only changes can also be
        // dropped.
        _clearFilters.Enabled = _draft.IsActive || _filters.IsActive;
    }

    /// <summary>
    /// "Use as input" goes through Activate, just like activating a tile. View and Send stay hidden
    /// until RefreshActionBar sees a session result selected.
    /// </summary>
    private Control BuildActionBar()
    {
        var useAsInput = new Button { Text = "Use as input" };
        useAsInput.Click += (_, _) =>
        {
            if (_grid.Selected is not null)
            {
                Activate(_grid.Selected);
            }
        };
        _useAsInput = useAsInput;

        var save = new Button { Text = "Save as..." };
        save.Click += (_, _) => SaveSelectedAsync();

        _view.Text = ViewAction;
        _view.ToolTip = "Open this result larger, with the settings that produced it.";
        _view.Visible = false;
        _view.Click += (_, _) =>
        {
            if (_grid.Selected?.Tag is SessionResult result)
            {
                _session.RequestViewResult(result);
            }
        };

        _send.Text = "Send to MelvoVo";
        _send.ToolTip = "Save this result to your uploads, which keeps it past the 14 day expiry.";
        _send.Visible = false;
        _send.Click += (_, _) => SendSelectedAsync();

        return new StackLayout
        {
            Padding = new Padding(0, 4, 0, 0),
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                _detail,
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Items = { new StackLayoutItem(useAsInput, true), new StackLayoutItem(save, true) }
                },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Items = { new StackLayoutItem(_send, true), new StackLayoutItem(_view, false) }
                }
            }
        };
    }

    /// <summary>
    /// Fetches a session result at full resolution, showing progress and any failure in the detail line.
    /// </summary>
    private async Task<byte[]?> FetchAsync(SessionResult result)
    {
        // Failures end up in the detail line, and callers receive null and stop.
        _detail.Text = "Fetching the full-resolution file...";

        try
        {
            return await _session.FetchResultAsync(result).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _detail.Text = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Only session results can be sent. Non-images are turned away with advice to save, and the
    /// MIME type falls back to image/png when the output has none.
    /// </summary>
    private async Task SendSelectedAsync()
    {
        if (_grid.Selected?.Tag is not SessionResult result)
        {
            return;
        }

        if (!result.IsImage)
        {
            _detail.Text = "Uploads holds images only, so this result cannot be sent there. Save it instead.";
            return;
        }

        var bytes = await FetchAsync(result).ConfigureAwait(true);
        if (bytes is null)
        {
            return;
        }

        try
        {
            await _session.Client.CreateUploadAsync(
                bytes,
                result.FileName,
                result.Output?.MimeType ?? "image/png").ConfigureAwait(true);

            _detail.Text = "Saved to your uploads on melvovo.example. It will not expire there.";
        }
        catch (Exception ex)
        {
            _detail.Text = "Could not send the result: " + ex.Message;
        }
    }

    /// <summary>
    /// The bar shows whenever something is selected. Pending jobs hide "Use as input", and both
    /// that button and Send are enabled only for image selections.
    /// </summary>
    private void RefreshActionBar()
    {
        var selection = _grid.Selected;
        _actionBar.Visible = selection is not null;

        _detail.Text = selection?.Tag switch
        {
            GenerationJob pending => pending.ToolName + " is still running.",
            SessionResult result => DescribeSession(result),
            LibraryItem item => DescribeLibrary(item),
            UploadItem item => DescribeUpload(item),
            _ => string.Empty
        };

        var isSession = selection?.Tag is SessionResult;
        var isPending = selection?.Tag is GenerationJob;

        _view.Visible = isSession;
        _send.Visible = isSession;
        if (_useAsInput is not null)
        {
            _useAsInput.Visible = !isPending;
            _useAsInput.Enabled = IsImageSelection(selection?.Tag);
        }
        _send.Enabled = IsImageSelection(selection?.Tag);
    }

    private string DescribeLibrary(LibraryItem item)
    {
        // Both dimensions must be positive to print a size. 1024 and 768 give "1024 x 768";
        // otherwise the item's type string is used.
        var size = item.Width is > 0 and var w && item.Height is > 0 and var h ? $"{w} x {h}" : item.Type;
        // A tool id not found among the session's tools gives the size alone.
        var tool = _session.Tools.FirstOrDefault(t => t.Id == item.ToolId)?.Name;
        var detail = string.IsNullOrEmpty(tool) ? size : $"{tool}, {size}";
        return item.IsImage ? detail : $"{MediaKinds.DisplayName(item.Kind)}. {detail}";
    }

    private static string DescribeSession(SessionResult result)
    {
        // Shows the label with the job's local start time as hours and minutes.
        var detail = $"{result.Label}, {result.Job.StartedUtc.ToLocalTime():HH:mm}.";
        return result.IsImage ? detail : $"{MediaKinds.DisplayName(result.Kind)}. {detail}";
    }

    private static string DescribeUpload(UploadItem item)
    {
        var size = item.Width is > 0 and var w && item.Height is > 0 and var h ? $"{w} x {h}" : string.Empty;
        var name = item.Name ?? "Upload";
        return string.IsNullOrEmpty(size) ? name : name + ", " + size;
    }

    // --- per-cell actions --------------------------------------------------

    /// <summary>
    /// What a tile offers, given what it holds. Only images can be used as an input, anything can be
    /// saved, viewing applies to session results, and inserting to the session results that allow it.
    /// </summary>
    private IReadOnlyList<string> ActionsForTile(ThumbnailItem item)
    {
        // A render not back yet has nothing to act on.
        if (item.Tag is GenerationJob)
        {
            return Array.Empty<string>();
        }

        var actions = new List<string>();
        if (item.Tag is SessionResult session && session.IsInsertable)
        {
            actions.Add(InsertAction);
        }
        if (IsImageSelection(item.Tag))
        {
            actions.Add(UseAction);
        }
        actions.Add(SaveAction);
        if (item.Tag is SessionResult)
        {
            actions.Add(ViewAction);
        }
        return actions;
    }

    /// <summary>
    /// Use and Insert act on the tile that was clicked, while Save goes through SaveSelectedAsync,
    /// which reads the grid's current selection.
    /// </summary>
    private void OnCellAction(object? sender, ThumbnailAction action)
    {
        switch (action.Action)
        {
            case UseAction:
                Activate(action.Item);
                break;
            case SaveAction:
                SaveSelectedAsync();
                break;
            case ViewAction:
                if (action.Item.Tag is SessionResult viewed)
                {
                    _session.RequestViewResult(viewed);
                }
                break;
            case InsertAction:
                if (action.Item.Tag is SessionResult result)
                {
                    // Progress and failure messages from the insert are shown in the detail line.
                    _session.InsertIntoDocumentAsync(result, message => _detail.Text = message);
                }
                break;
        }
    }

    /// <summary>
    /// Uploads always count as images; session results and library items report it themselves.
    /// </summary>
    private static bool IsImageSelection(object? tag) => tag switch
    {
        SessionResult result => result.IsImage,
        LibraryItem library => library.IsImage,
        UploadItem => true,
        _ => false
    };

    /// <summary>
    /// Hands whatever the tile holds to its window. A session result is fetched at full resolution
    /// before that.
    /// </summary>
    private void Activate(ThumbnailItem item)
    {
        // A session result has no URL or preview to hand over, so it goes through the
        // full-resolution fetch instead.
        if (item.Tag is SessionResult result)
        {
            UseSessionResultAsync(result);
            return;
        }

        if (item.Tag is GenerationJob)
        {
            return;
        }

        // SelectedAsset reads the grid's selection, so the tile passed in contributes only its
        // bitmap here.
        if (SelectedAsset() is not { } image)
        {
            return;
        }

        // The cell's bitmap is the same fetch the grid already filled in, so a downloaded preview is not
        // fetched or decoded a second time.
        if (image.Preview is null && item.Image is not null)
        {
            image.Preview = item.Image;
        }

        AssetChosen?.Invoke(this, image);
    }

    private async Task UseSessionResultAsync(SessionResult result)
    {
        // Only image results can become an input; other kinds get an explanation in the detail
        // line.
        if (!result.IsImage)
        {
            _detail.Text = $"{MediaKinds.DisplayName(result.Kind)} results cannot be used as an image input. Save it instead.";
            return;
        }

        var bytes = await FetchAsync(result).ConfigureAwait(true);
        if (bytes is null)
        {
            return;
        }

        // Clears the fetch progress text before the image is handed on.
        _detail.Text = string.Empty;
        AssetChosen?.Invoke(this, InputImage.FromBytes(bytes, result.FileName, result.Label));
    }

    private async Task SaveSelectedAsync()
    {
        var item = _grid.Selected;
        if (item is null)
        {
            return;
        }

        // Library items and uploads are downloaded from their stored URL. Session results are
        // fetched instead, so they need no URL.
        var remote = item.Tag switch
        {
            LibraryItem library => library.Url,
            UploadItem upload => upload.Url,
            _ => null
        };

        // A library item or upload without a URL cannot be saved, so no dialog is shown.
        if (item.Tag is not SessionResult && string.IsNullOrWhiteSpace(remote))
        {
            return;
        }

        var defaultName = DefaultFileName(item);
        var dialog = new SaveFileDialog { FileName = defaultName };
        var extension = System.IO.Path.GetExtension(defaultName);
        // The dialog offers a single filter built from the default name's extension.
        dialog.Filters.Add(new FileFilter(DescribeExtension(extension), extension));

        if (!string.IsNullOrWhiteSpace(LastSaveDirectory))
        {
            dialog.Directory = new Uri(LastSaveDirectory);
        }

        if (dialog.ShowDialog(this) != DialogResult.Ok)
        {
            return;
        }

        try
        {
            // The download starts only after the user has confirmed a path, so cancelling costs no
            // transfer.
            var bytes = item.Tag is SessionResult result
                ? await FetchAsync(result).ConfigureAwait(true)
                : await _session.Client.DownloadAsync(remote!).ConfigureAwait(true);

            if (bytes is null)
            {
                return;
            }

            System.IO.File.WriteAllBytes(dialog.FileName, bytes);
            // The folder is remembered for the next save dialog in any gallery.
            LastSaveDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
            _detail.Text = "Saved to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            _detail.Text = "Could not save: " + ex.Message;
        }
    }

    /// <summary>
    /// Static, so one folder is shared by every AssetGridView in the process.
    /// </summary>
    public static string? LastSaveDirectory { get; set; }

    // A session result keeps its own file name; anything else is named after the document, the tool and a
    // timestamp, with the extension of the stored file.
    private string DefaultFileName(ThumbnailItem item)
    {
        if (item.Tag is SessionResult result)
        {
            return result.FileName;
        }

        var doc = System.IO.Path.GetFileNameWithoutExtension(Rhino.RhinoDoc.ActiveDoc?.Name ?? "untitled");
        var tool = item.Tag switch
        {
            LibraryItem library => library.ToolId ?? "render",
            _ => "upload"
        };

        var extension = item.Tag switch
        {
            LibraryItem library => library.Extension,
            UploadItem upload => upload.Extension,
            _ => ".png"
        };

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return $"{doc}-{tool}-{stamp}{extension}";
    }

    /// <summary>
    /// ".webp" gives "WEBP file", and an empty extension is treated as ".png", giving "PNG file".
    /// </summary>
    private static string DescribeExtension(string extension)
    {
        var trimmed = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
        var name = trimmed.StartsWith(".", StringComparison.Ordinal) ? trimmed[1..] : trimmed;
        return name.ToUpperInvariant() + " file";
    }

    /// <summary>
    /// Picks image files from disk and sends each one as an upload, then reloads the list.
    /// </summary>
    private async Task UploadFromDiskAsync()
    {
        var dialog = new OpenFileDialog { Title = "Upload images", MultiSelect = true };
        dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".webp"));

        if (dialog.ShowDialog(this) != DialogResult.Ok)
        {
            return;
        }

        foreach (var path in dialog.Filenames)
        {
            try
            {
                var bytes = System.IO.File.ReadAllBytes(path);
                await _session.Client.CreateUploadAsync(bytes, System.IO.Path.GetFileName(path), MimeFor(path)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _detail.Text = $"Could not upload {System.IO.Path.GetFileName(path)}: {ex.Message}";
                _actionBar.Visible = true;
            }
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The extension is lowercased before matching, so ".JPG" maps to image/jpeg. Any unrecognised
    /// extension is sent as image/png.
    /// </summary>
    private static string MimeFor(string path) => System.IO.Path.GetExtension(path)?.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        _ => "image/png"
    };
}
