/*
 * Returns the chosen tool summary, or null on cancel, from one scrollable view that Render puts
 * into one of three modes: a search across the whole catalog, one open kit browsed by tab, or the
 * default kit cards above the full catalog. Typing, opening or closing a kit, switching tabs and
 * the session's curation updates all end in Render, which sets visibility and status text and
 * rebuilds the grid's items. Thumbnails come from the session cache when they are already there,
 * and are otherwise fetched when the grid raises ImageNeeded. The curation handler is detached
 * when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MelvoVo.PluginCore.Api;
using LormeTor.Services;
using LormeTor.UI.Controls;
using Eto.Drawing;
using Eto.Forms;

namespace LormeTor.UI;

/// <summary>
/// The tool picker.
///
/// Kit cards sit above every tool: a kit is the fastest way in, one picture and a
/// short list instead of the whole catalog. Opening a kit shows its own tabs; a
/// search always looks across every tool.
/// </summary>
internal sealed class ToolBrowserDialog : Dialog<ToolSummary?>
{
    /// <summary>Placeholders shown while kits are still in flight.</summary>
    private const int KitSkeletons = 6;

    private readonly PanelSession _session;
    private readonly ThumbnailGrid _grid;
    private readonly KitCardGrid _kitCards;
    private readonly TextBox _search;
    private readonly Label _status;
    private readonly Label _kitsHeading;
    private readonly Label _toolsHeading;
    private readonly Panel _kitHeader;
    private readonly Panel _tabRow;
    private readonly Label _kitTitle;
    private readonly Label _kitDescription;
    private readonly Button _back;
    /// <summary>
    /// Read once in the constructor, unlike Kits, which is read from the session on every access.
    /// </summary>
    private readonly IReadOnlyList<ToolSummary> _tools;
    // Tools the user ran recently; they lead the unsearched list.
    private readonly HashSet<string> _recent;
    private readonly ThumbnailCache _thumbnails;

    // Null = "show every kit". Otherwise the one kit being browsed.
    private Kit? _openKit;
    /// <summary>
    /// The tab shown inside the open kit; it goes back to Kit.AllTab whenever a kit opens or
    /// closes, or when a refreshed kit no longer has this tab.
    /// </summary>
    private string _activeTab = Kit.AllTab;

    public ToolBrowserDialog(PanelSession session)
    {
        _session = session;
        _tools = session.Tools;
        // Ordinal, so the recent-tool test in BuildCatalogItems is an exact id match.
        _recent = new HashSet<string>(session.RecentToolIds, StringComparer.Ordinal);
        _thumbnails = session.Thumbnails;

        Title = "Choose a tool";
        MinimumSize = new Size(600, 520);
        Resizable = true;

        _search = new TextBox { PlaceholderText = "Search every tool" };
        // Every keystroke rebuilds the grid. A search outranks the open kit without clearing
        // _openKit, so emptying the box returns to the same kit and tab.
        _search.TextChanged += (_, _) => Render();

        _status = new Label { Font = Theme.CaptionFont(), TextColor = Theme.Muted, Wrap = WrapMode.Word };
        _kitsHeading = Heading("KITS");
        _toolsHeading = Heading("ALL TOOLS");

        _kitCards = new KitCardGrid { SkeletonCount = KitSkeletons };
        _kitCards.KitActivated += (_, kit) => OpenKit(kit);

        _back = new Button { Text = "< All kits" };
        _back.Click += (_, _) => CloseKit();

        _kitTitle = new Label { Font = SystemFonts.Bold(9f), };
        _kitDescription = new Label { Font = Theme.CaptionFont(), TextColor = Theme.Muted, Wrap = WrapMode.Word };
        _kitHeader = new Panel
        {
            Visible = false,
            Content = new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items = { _back, new StackLayoutItem(_kitTitle, expand: true) },
                    },
                    _kitDescription,
                },
            },
        };

        _tabRow = new Panel { Visible = false };

        _grid = new ThumbnailGrid
        {
            ShowCaptions = true,
            EmptyMessage = "No tools match that search.",
        };
        // A click must pick, not merely select-then-require-an-OK.
        _grid.ItemClicked += (_, item) => Close(item.Tag as ToolSummary);
        // The tag is always the ToolSummary set in BuildItem; if it were anything else, 'as' would
        // give null and the dialog would return as if cancelled.
        _grid.ItemActivated += (_, item) => Close(item.Tag as ToolSummary);
        _grid.ImageNeeded += OnImageNeeded;

        var cancel = new Button { Text = "Cancel" };
        cancel.Click += (_, _) => Close(null);
        // Escape runs this button, which closes with null.
        AbortButton = cancel;

        var footer = new Label { Text = "Click a tool to use it.", TextColor = Theme.Muted, Font = Theme.CaptionFont() };

        Content = new StackLayout
        {
            Padding = new Padding(10),
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                _search,
                new StackLayoutItem(_status, expand: false),
                new StackLayoutItem(
                    new Scrollable
                    {
                        Content = new StackLayout
                        {
                            Spacing = 6,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Items =
                            {
                                _kitHeader,
                                _tabRow,
                                _kitsHeading,
                                _kitCards,
                                _toolsHeading,
                                _grid,
                            },
                        },
                        ExpandContentWidth = true,
                        Border = BorderType.Line,
                    },
                    expand: true),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { new StackLayoutItem(footer, expand: true), cancel },
                },
            },
        };

        // Render touches every control above, so it can only run once all of them exist.
        Render();

        // Curation can land after the dialog is already open, so the cards fill in
        // rather than staying as placeholders.
        _session.CurationChanged += OnCurationChanged;
        // The session's event holds a reference to this dialog, so without this the closed dialog
        // would stay subscribed and keep re-rendering.
        Closed += (_, _) => _session.CurationChanged -= OnCurationChanged;
    }

    /// <summary>
    /// Always the session's current list, so a Render after a curation change sees the new kits.
    /// </summary>
    private IReadOnlyList<Kit> Kits => _session.Kits;

    /// <summary>
    /// Trimmed, so a search of only spaces counts as no search.
    /// </summary>
    private string Search => (_search.Text ?? string.Empty).Trim();

    private void OpenKit(Kit kit)
    {
        _openKit = kit;
        _activeTab = Kit.AllTab;
        _kitTitle.Text = kit.Label;
        _kitDescription.Text = kit.Description ?? string.Empty;
        BuildTabRow(kit);
        Render();
    }

    private void CloseKit()
    {
        _openKit = null;
        _activeTab = Kit.AllTab;
        Render();
    }

    private void OnCurationChanged(object? sender, EventArgs e)
    {
        // Posts the work to the UI thread, so the event can be raised from anywhere without
        // controls being touched off that thread.
        Application.Instance.AsyncInvoke(() =>
        {
            if (_openKit is not null)
            {
                // Re-resolve against the fresh snapshot so an open kit does not sit
                // on a stale tab list. A kit that has gone simply closes.
                _openKit = Kits.FirstOrDefault(kit => string.Equals(kit.Id, _openKit.Id, StringComparison.Ordinal));
                // If the kit has gone, _openKit is now null and Render falls back to the kit
                // cards; the stale tab row stays hidden because inKit is false, and the next
                // OpenKit rebuilds it.
                if (_openKit is not null) BuildTabRow(_openKit);
            }

            Render();
        });
    }

    private void BuildTabRow(Kit kit)
    {
        var labels = kit.Tabs;
        // For example, if the open tab was "Walls" and the refreshed kit has dropped it, the view
        // returns to All.
        if (!labels.Contains(_activeTab)) _activeTab = Kit.AllTab;

        // One tab would only repeat what the caption already says, so the row is
        // dropped rather than showing a single button highlighted by default.
        if (labels.Count <= 1)
        {
            // An empty row is what Render checks to keep the row hidden.
            _tabRow.Content = null;
            return;
        }

        var tabList = new RadioButtonList
        {
            Orientation = Orientation.Horizontal,
            Spacing = new Size(6, 0),
        };
        foreach (var label in labels) tabList.Items.Add(label);
        // Set before the handler is attached, so the first selection does not trigger an extra
        // Render. Items added as plain strings use their text as their key.
        tabList.SelectedKey = _activeTab;
        tabList.SelectedIndexChanged += (_, _) =>
        {
            // With no selection the kit shows every tool again.
            _activeTab = tabList.SelectedKey ?? Kit.AllTab;
            Render();
        };

        _tabRow.Content = tabList;
    }

    private void Render()
    {
        _status.Text = StatusText();

        var searching = Search.Length > 0;
        var inKit = !searching && _openKit is not null;
        // Kits show while any exist, or while they are still loading so the skeleton cards fill
        // the space. When kits are unavailable or there are none, the section hides and StatusText
        // explains why.
        var showingKits = !searching && _openKit is null && (Kits.Count > 0 ||
            _session.KitsState == CurationState.Loading);

        _kitHeader.Visible = inKit;
        _tabRow.Visible = inKit && _tabRow.Content is not null;

        _kitsHeading.Visible = showingKits;
        _kitCards.Visible = showingKits;
        if (showingKits) _kitCards.SetKits(Kits);

        // The "ALL TOOLS" heading only separates the catalog from the kit cards, so it hides
        // whenever the cards do.
        _toolsHeading.Visible = showingKits;

        if (searching)
        {
            _grid.EmptyMessage = "No tools match that search.";
            // The needle goes through the same folding as the fields it is matched against, so
            // "Café" and "cafe" find the same tools.
            _grid.SetItems(BuildCatalogItems(Normalize(Search)));
        }
        else if (inKit)
        {
            _grid.EmptyMessage = "Nothing under this tab.";
            _grid.SetItems(BuildKitItems(_openKit!));
        }
        else
        {
            _grid.EmptyMessage = "No tools available on this account.";
            _grid.SetItems(BuildCatalogItems(string.Empty));
        }
    }

    /// <summary>
    /// The checks run in the same order of precedence as Render: a search wins over an open kit,
    /// and an open kit wins over the kit list.
    /// </summary>
    private string StatusText()
    {
        if (Search.Length > 0)
        {
            return "Searching every tool you can run.";
        }

        if (_openKit is not null)
        {
            return string.Empty;
        }

        if (Kits.Count > 0)
        {
            return string.Empty;
        }

        return _session.KitsState switch
        {
            CurationState.Loading => "Loading kits...",
            CurationState.Unavailable => "Kits are unavailable right now. Every tool is listed below.",
            _ => "No kits are set up for this account. Every tool is listed below.",
        };
    }

    private List<ThumbnailItem> BuildKitItems(Kit kit)
    {
        var items = new List<ThumbnailItem>();

        // Entries with no tool or a blank id are skipped, because the id becomes the item key and
        // the thumbnail cache key.
        foreach (var entry in kit.ToolsForTab(_activeTab))
        {
            if (entry.Tool is null || string.IsNullOrWhiteSpace(entry.Tool.Id)) continue;

            // The chip a tool sits under is the most specific thing to say about
            // it, but under "All" it is noise — every card would say the same thing.
            var section = _activeTab == Kit.AllTab
                ? entry.KitTags.FirstOrDefault(tag => !string.IsNullOrWhiteSpace(tag))
                    ?? kit.Label
                : _activeTab;

            // Example: under All, an entry tagged "" and "Facade" sits under "Facade", and an
            // entry with no usable tag sits under the kit's own label.
            items.Add(BuildItem(entry.Tool, section, CaptionFor(entry)));
        }

        return items;
    }

    private List<ThumbnailItem> BuildCatalogItems(string needle)
    {
        var tools = _tools.Where(tool =>
        {
            // An empty needle lets every tool through, which is the default catalog view.
            if (string.IsNullOrEmpty(needle)) return true;

            // Fields are folded for each tool on every keystroke, and tags match by their display
            // name rather than their raw value.
            return Normalize(tool.Name).Contains(needle)
                || Normalize(tool.Description).Contains(needle)
                || tool.ToolTags.Any(tag =>
                    Normalize(MelvoVo.PluginCore.Api.ToolTagTypes.DisplayName(tag)).Contains(needle));
        }).ToList();
        var items = new List<ThumbnailItem>();

        // Recent tools go first; every other row is grouped under its first tag.
        foreach (var tool in tools.Where(t => _recent.Contains(t.Id)))
        {
            // Recent tools get the plain name as their caption and a section of their own.
            items.Add(BuildItem(tool, "Recent", tool.Name));
        }

        foreach (var tool in tools.Where(t => !_recent.Contains(t.Id)))
        {
            var section = tool.ToolTags
                .Select(MelvoVo.PluginCore.Api.ToolTagTypes.DisplayName)
                .FirstOrDefault(label => !string.IsNullOrWhiteSpace(label))
                ?? "All tools";

            items.Add(BuildItem(tool, section, tool.Name));
        }

        // "Recent" sorts first, then the other sections A to Z ignoring case; OrderBy is stable,
        // so within a section the tools keep catalog order. For example, sections walls, Recent
        // and Doors come out as Recent, Doors, walls.
        return items
            .OrderBy(i => string.Equals(i.Section, "Recent", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(i => i.Section, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A kit card earns its keep over the bare tool by telling you what you are
    /// actually going to get: the tool's name followed by the kit's labels for it.
    /// </summary>
    private static string CaptionFor(KitTool entry)
    {
        // Null labels and blank label text are both dropped before joining.
        var labels = entry.Labels
            .Select(label => label?.Label)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        // Example: "Wall Maker" with the labels "Brick" and "Stone" gives "Wall Maker (Brick,
        // Stone)"; with no usable labels it is just "Wall Maker". BuildKitItems has already
        // skipped entries without a tool.
        return labels.Count > 0 ? entry.Tool!.Name + " (" + string.Join(", ", labels) + ")" : entry.Tool!.Name;
    }

    private static Label Heading(string text) => new()
    {
        Text = text,
        Font = Theme.SectionFont(),
        TextColor = Theme.Muted,
    };

    /// <summary>
    /// A cached thumbnail shows at once. On a cache miss Image stays empty until OnImageNeeded
    /// fills it, using the same id as the cache key.
    /// </summary>
    private ThumbnailItem BuildItem(ToolSummary tool, string section, string caption) => new(
        tool.Id, section, caption, tool)
    {
        ImageUrl = tool.AvatarUrl,
        Image = _thumbnails.TryGet(tool.Id),
    };

    /// <summary>
    /// async void because it is an event handler. ConfigureAwait(true) resumes on the UI thread, so
    /// the image is set and the grid repainted there; a null result leaves the item without a
    /// picture.
    /// </summary>
    private async void OnImageNeeded(object? sender, ThumbnailItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ImageUrl)) return;

        var image = await _thumbnails
            .GetAsync(item.Key, item.ImageUrl!, CancellationToken.None)
            .ConfigureAwait(true);
        if (image is null) return;

        item.Image = image;
        _grid.Invalidate();
    }

    private static string Normalize(string? text)
    {
        // Null or blank text folds to empty, which never contains the non-empty needle used while
        // searching.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // FormD splits accented letters into a base letter plus combining marks, the loop drops
        // those marks, and FormC recomposes what is left; for example "Él" becomes "el".
        var folded = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(folded.Length);
        foreach (var character in folded)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }
}
