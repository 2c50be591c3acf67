/*
 * Exercises the Library and Uploads tabs and the pop-out asset window through their controls:
 * filters, paging, Save as, This session results, uploads from disk and Use as input. Tiles are
 * Drawables in a ThumbnailGrid, told apart by tooltip. Library items carry a tool id starting with
 * tool_, session results their tool's name, and uploads their file name. Open passes through the
 * Account tab so the target tab is freshly brought forward. Loaded waits for the grid's loading
 * text to go before tiles are counted. File dialogs are answered through FileDialog.Answer and new
 * windows are caught through Window.Opened; tests undo these and dismiss their runs in finally.
 */
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using LormeTor.UI;
using LormeTor.UI.Controls;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.Panel;

/// <summary>The panel's Library and Uploads tabs and the pop-out asset window, used as a person does.</summary>
public class AssetTabsTests
{
    [Fact]
    public async Task Library_filters_narrow_the_grid_once_applied_and_Clear_all_shows_everything_again()
    {
        using var host = new TestHost();
        var library = Open(await host.ReadyPanelAsync(), "Library");
        // The unfiltered tile count, used as the baseline for both the narrowed grid and Clear
        // all.
        var all = LibraryTiles(Loaded(library)).Count;
        Ui.Run(() => Ui.Find<Expander>(library).Expanded = true);
        var family = Ui.Find<DropDown>(library, d => d.ToolTip == "Narrow to one model family.");
        // The family list fills in after the grid, so the test waits for SDXL before choosing it.
        Ui.WaitUntil(() => family.Items.Any(i => i.Text == "SDXL"), "the model families");

        Choose(family, "SDXL");
        Choose(Ui.Find<DropDown>(library, d => d.Items.Any(i => i.Text == "Any aspect")), "16:9 (Landscape)");
        // Choosing filters alone does not narrow anything. The header says the filters are not
        // applied, and the count stays at the baseline.
        Assert.Contains("Filters, not applied", Ui.Text(library));
        Assert.Equal(all, LibraryTiles(library).Count);

        Ui.Click(library, "Apply");
        var narrowed = LibraryTiles(Loaded(library));
        Assert.Contains("Filters (2)", Ui.Text(library));
        // At least one tile and fewer than all, so the applied filters both matched something and
        // excluded something.
        Assert.InRange(narrowed.Count, 1, all - 1);
        foreach (var tile in narrowed)
        {
            // Each remaining tile must be a tool_concept item that its detail line shows at 1344 x
            // 768, the size asserted for the landscape choice.
            Assert.Equal("tool_concept", tile.ToolTip);
            Assert.Equal((1344, 768), SizeShownFor(library, tile));
        }

        Ui.Click(library, "Clear all");
        // Clear all is polled, because the grid reloads to the full count rather than changing at
        // once.
        Ui.WaitUntil(() => LibraryTiles(library).Count == all, "every item again");
        Assert.DoesNotContain("Filters (", Ui.Text(library));
    }

    [Fact]
    public async Task Scrolling_near_the_end_of_the_Library_loads_the_next_page()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        // The seed holds fewer items than a page: a team's library is filled past one, leaving Personal's as it was.
        const string team = "team_studio_north";
        // Sets the team's balance to 500 before billing moves to it and the filler runs are made.
        TestApi.Server.SetBalance(TestSession.Session.CurrentUser.Uid, team, 500);
        await PanelSession.Shared.SelectAccountAsync(team);
        try
        {
            // Runs go 4 items at a time. For example, with 2 items already there, missing goes 28,
            // 24 … 4, which makes 7 runs and brings the library to 30.
            await FillLibraryAsync(30);
            var library = Open(panel, "Library");
            // Only 24 tiles show on the first load even though at least 30 exist. The next step
            // depends on this first page being shorter than the library.
            Assert.Equal(24, LibraryTiles(Loaded(library)).Count);

            // A large vertical offset puts the view near the end of the grid, which should fetch
            // the next page.
            Ui.Run(() => Ui.Find<Scrollable>(library).ScrollPosition = new Point(0, 5000));

            Ui.WaitUntil(() => LibraryTiles(library).Count > 24, "the next page");
        }
        finally
        {
            // Billing goes back to personal, and the team's balance is set to 500 again after the
            // filler runs.
            await PanelSession.Shared.SelectAccountAsync("personal");
            TestApi.Server.SetBalance(TestSession.Session.CurrentUser.Uid, team, 500);
        }
    }

    [Fact]
    public async Task Save_as_writes_the_selected_library_file_and_a_failed_save_says_why()
    {
        using var host = new TestHost();
        var library = Open(await host.ReadyPanelAsync(), "Library");
        // SizeShownFor selects this tile, which is what Save as acts on.
        var tile = ImageTiles(Loaded(library)).First();
        var (width, height) = SizeShownFor(library, tile);
        var folder = TempFolder();
        string suggested = null;
        try
        {
            // The answer records the file name the dialog suggested, then saves into the fresh
            // temp folder.
            FileDialog.Answer = dialog => { suggested = dialog.FileName; return Path.Combine(folder, "saved.png"); };
            Ui.Click(library, "Save as...");
            Ui.WaitForText(library, "Saved to " + Path.Combine(folder, "saved.png"));
            // The suggested name is the tile's tool id, then eight digits, a hyphen, six digits
            // and .png.
            Assert.Matches(tile.ToolTip + @"-\d{8}-\d{6}\.png$", suggested);
            // The saved PNG has the pixel size that the detail line stated.
            using (var saved = new System.Drawing.Bitmap(Path.Combine(folder, "saved.png")))
                Assert.Equal((width, height), (saved.Width, saved.Height));

            // The "missing" subfolder was never created inside the fresh folder, so this save
            // fails and the tab reports "Could not save:".
            FileDialog.Answer = _ => Path.Combine(folder, "missing", "saved.png");
            Ui.Click(library, "Save as...");
            Ui.WaitForText(library, "Could not save:");
        }
        finally { FileDialog.Answer = null; }
    }

    [Fact]
    public async Task A_run_from_Create_shows_under_This_session_where_View_opens_it_and_Send_puts_it_in_Uploads()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        var create = Open(panel, "Create");
        // PickTool waits for a label from the chosen tool's form (here "Avoid") before going on.
        PickTool(create, "tool_concept", "Avoid");
        Ui.Run(() => Ui.Find<TextArea>(create).Text = "a lamp on a desk");
        var uploads = Open(panel, "Uploads");
        // Counts this tool's uploads before the run, so the later check looks for one more.
        var sent = Tiles(Loaded(uploads, "Loading your uploads")).Count(t => t.ToolTip.StartsWith("Concept from Prompt-"));
        var library = Open(panel, "Library");
        var before = SessionTiles(Loaded(library), "Concept from Prompt").Count;
        Window opened = null;
        // Catches any window opened while the handler is attached, here the result window from
        // View.
        EventHandler<EventArgs> onOpened = (sender, _) => opened = (Window)sender;
        Window.Opened += onOpened;
        try
        {
            Open(panel, "Create");
            Generate(create);
            library = Open(panel, "Library");
            Ui.WaitUntil(() => SessionTiles(library, "Concept from Prompt").Count > before, "the result under This session");
            Assert.Contains("This session", Ui.Text(library));

            // Parent is the session tile's grid cell, which holds its View button.
            Ui.Click(SessionTiles(library, "Concept from Prompt")[0].Parent, "View");
            // Pattern-matches the window caught by the handler on its type and its title.
            Ui.WaitUntil(() => opened is ResultWindow { Title: "Concept from Prompt result" }, "the result window");

            Ui.Click(library, "Send to MelvoVo");
            Ui.WaitForText(library, "Saved to your uploads");
            uploads = Open(panel, "Uploads");
            // The sent image appears in Uploads under a tooltip starting with the tool's name and
            // a hyphen.
            Ui.WaitUntil(() => Tiles(uploads).Count(t => t.ToolTip.StartsWith("Concept from Prompt-")) > sent, "the sent result in Uploads");
        }
        finally
        {
            // Unhooks the handler, closes any result window and dismisses the run, so later tests
            // find no leftover windows or finished jobs.
            Window.Opened -= onOpened;
            if (opened != null) Ui.Run(opened.Close);
            DismissRuns(create);
        }
    }

    [Fact]
    public async Task A_library_image_used_as_input_gives_a_3D_run_whose_This_session_model_Insert_places_in_the_document()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        var create = Open(panel, "Create");
        // The 3D tool's form shows "Mesh quality" once it is built.
        PickTool(create, "tool_model", "Mesh quality");
        var library = Open(panel, "Library");
        var tile = ImageTiles(Loaded(library)).First();
        var (width, height) = SizeShownFor(library, tile);
        var before = SessionTiles(library, "Image to 3D Model").Count;

        // Acts on the tile that SizeShownFor just selected, and brings Create forward.
        Ui.Click(library, "Use as input");
        Ui.WaitUntil(() => Ui.Find<TabControl>(panel).SelectedPage == create, "Create to come forward");
        // The slot caption is "id (WxH)" with no spaces around the x. Exactly one slot must match,
        // so the image was added once.
        Ui.WaitUntil(() => Ui.All<ImageSlot>(create, s => s.Caption == $"{tile.ToolTip} ({width}x{height})").Count == 1, "the image in Create's field");

        Generate(create);
        try
        {
            library = Open(panel, "Library");
            Ui.WaitUntil(() => SessionTiles(library, "Image to 3D Model").Count > before, "the model under This session");
            var cell = SessionTiles(library, "Image to 3D Model")[0].Parent;
            // A model result's cell offers Insert but no Use button.
            Assert.Empty(Ui.All<Button>(cell, b => b.Text == "Use"));

            var from = host.Rhino.History.Length;
            Ui.Click(cell, "Insert");
            // The message shows only the history written since the click.
            Assert.True(host.Rhino.WaitFor("Insertion point for the model", Ui.Timeout, from), host.Rhino.History.Substring(from));
            // Answers the insertion-point prompt with 10,0,0 and waits for the size prompt. It
            // then gives an empty answer, as pressing Enter, and waits for the insert message.
            host.Type("10,0,0", "Longest dimension");
            host.Type("", "MelvoVo: inserted");
            Assert.NotEmpty(Rhino.RhinoDoc.ActiveDoc.Objects);

            // Only images go on as inputs or to Uploads: the model offers neither, here or as a library item.
            Select(SessionTiles(library, "Image to 3D Model")[0]);
            Assert.False(Ui.Get(() => Ui.Button(library, "Send to MelvoVo").Enabled));
            Assert.False(Ui.Get(() => Ui.Button(library, "Use as input").Enabled));
            // Reopening the Library clears the session selection before a seeded 3D library item
            // is checked the same way.
            library = Open(panel, "Library");
            Select(LibraryTiles(Loaded(library)).First(t => t.ToolTip == "tool_model"));
            Assert.Contains("3D model.", Ui.Text(library));
            Assert.False(Ui.Get(() => Ui.Button(library, "Use as input").Enabled));
        }
        finally
        {
            host.Rhino.EndInput(); // a prompt left open would hold the UI thread
            DismissRuns(create);
        }
    }

    [Fact]
    public async Task An_upload_from_disk_shows_in_Uploads_under_its_document_and_can_be_saved_and_used_as_input()
    {
        var folder = TempFolder();
        var model = "chair-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // A one-triangle OBJ with a random name. The host opens it as the document the uploads are
        // grouped under.
        File.WriteAllText(Path.Combine(folder, model + ".obj"), "v 0 0 0\nv 1 0 0\nv 0 1 1\nf 1 2 3\n");
        using var host = new TestHost(Path.Combine(folder, model + ".obj"));
        var panel = await host.ReadyPanelAsync();
        PickTool(Open(panel, "Create"), "tool_render", "Creativity");
        var uploads = Open(panel, "Uploads");
        Loaded(uploads, "Loading your uploads");
        var name = model + "-front.png";
        var original = Path.Combine(folder, name);
        // A 64 x 48 PNG named after the model, so it is recognised as belonging to this document.
        using (var picture = new System.Drawing.Bitmap(64, 48)) picture.Save(original, System.Drawing.Imaging.ImageFormat.Png);
        try
        {
            // The dialog's answer is the PNG just written, so the upload reads it from disk.
            FileDialog.Answer = _ => original;
            Ui.Click(uploads, "Upload from disk...");
            Ui.WaitUntil(() => Tiles(uploads).Any(t => t.ToolTip == name), "the upload in the grid");
            // The grid's first label is the heading for uploads from the open document.
            Assert.Equal("From this document", Ui.All<Label>(Ui.Find<ThumbnailGrid>(uploads))[0].Text);

            Select(Tiles(uploads).First(t => t.ToolTip == name));
            Assert.Contains(name + ", 64 x 48", Ui.Text(uploads));
            FileDialog.Answer = _ => Path.Combine(folder, "copy.png");
            Ui.Click(uploads, "Save as...");
            Ui.WaitForText(uploads, "Saved to ");
            // Save as writes the uploaded file's bytes unchanged.
            Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(Path.Combine(folder, "copy.png")));
        }
        finally { FileDialog.Answer = null; }

        // Runs after FileDialog.Answer is cleared, because Use as input opens no dialog.
        Ui.Click(uploads, "Use as input");
        // Takes Pages[0] to be Create.
        var create = Ui.Get(() => Ui.Find<TabControl>(panel).Pages[0]);
        Ui.WaitUntil(() => Ui.Find<TabControl>(panel).SelectedPage == create, "Create to come forward");
        Ui.WaitUntil(() => Ui.All<ImageSlot>(create, s => s.Caption == name + " (64x48)").Count == 1, "the upload in Create's field");
    }

    [Fact]
    public async Task The_pop_out_window_shows_Library_and_Uploads_and_Use_as_input_from_it_reaches_Create()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        var create = Open(panel, "Create");
        PickTool(create, "tool_render", "Creativity");
        // A list rather than one field, so a second window opening would show up in the count.
        var opened = new List<Window>();
        EventHandler<EventArgs> onOpened = (sender, _) => opened.Add((Window)sender);
        Window.Opened += onOpened;
        try
        {
            Ui.Click(Open(panel, "Library"), "Open in a window");
            var window = Assert.IsType<AssetBrowserWindow>(Assert.Single(opened));
            // Popping out leaves the panel's own tab on Create rather than on the Library that was
            // just opened.
            Assert.Same(create, Ui.Get(() => Ui.Find<TabControl>(panel).SelectedPage));
            // The window title names the account being billed.
            Assert.Equal("MelvoVo library (Personal)", window.Title);
            var tabs = Ui.Find<TabControl>(window);
            Assert.Equal(new[] { "Library", "Uploads" }, Ui.Get(() => tabs.Pages.Select(p => p.Text).ToArray()));

            // Popping out Uploads as well brings the open window to its Uploads tab rather than opening another.
            Ui.Click(Open(panel, "Uploads"), "Open in a window");
            Assert.Single(opened);
            // The window's tab is read straight after the click, so the switch to Uploads happens
            // during the click itself.
            var windowUploads = Ui.Get(() => tabs.SelectedPage);
            Assert.Equal("Uploads", windowUploads.Text);
            Assert.Contains("Upload from disk...", Ui.Text(Loaded(windowUploads, "Loading your uploads")));

            // Pages[0] of the window is its Library tab.
            var windowLibrary = Ui.Get(() => tabs.Pages[0]);
            Ui.Run(() => tabs.SelectedPage = windowLibrary);
            var tile = ImageTiles(Loaded(windowLibrary)).First();
            var (width, height) = SizeShownFor(windowLibrary, tile);
            // Use as input from the window reaches the docked panel's Create tab.
            Ui.Click(windowLibrary, "Use as input");
            Ui.WaitUntil(() => Ui.Find<TabControl>(panel).SelectedPage == create, "Create to come forward");
            Ui.WaitUntil(() => Ui.All<ImageSlot>(create, s => s.Caption == $"{tile.ToolTip} ({width}x{height})").Count == 1, "the image in Create's field");
        }
        finally
        {
            Window.Opened -= onOpened;
            foreach (var window in opened) Ui.Run(window.Close);
        }
    }

    // ---- acting on the panel

    /// <summary>Brings a tab forward afresh (by way of Account), as clicking it from another tab does.</summary>
    private static TabPage Open(Control panel, string name)
    {
        // Selecting Account first makes the target tab a new selection even when it is already the
        // current one. Both changes happen in one UI call, and the target page is returned.
        var tabs = Ui.Find<TabControl>(panel);
        return Ui.Get(() =>
        {
            tabs.SelectedPage = tabs.Pages.First(p => p.Text == "Account");
            return tabs.SelectedPage = tabs.Pages.First(p => p.Text == name);
        });
    }

    private static void PickTool(TabPage create, string toolId, string fieldLabel)
    {
        // The tool picker is the single DropDown holding the tool id. The method waits for it,
        // selects by key, then waits for a label from that tool's form.
        Ui.WaitUntil(() => Ui.All<DropDown>(create, d => d.Items.Any(i => i.Key == toolId)).Count == 1, "the tool picker");
        var picker = Ui.Find<DropDown>(create, d => d.Items.Any(i => i.Key == toolId));
        Ui.Run(() => picker.SelectedKey = toolId);
        Ui.WaitForText(create, fieldLabel);
    }

    private static void Generate(TabPage create)
    {
        // Generate may stay disabled until the form is ready, so the test waits for it to be
        // enabled first.
        Ui.WaitUntil(() => Ui.Button(create, "Generate").Enabled, "Generate to be enabled");
        Ui.Click(create, "Generate");
    }

    /// <summary>Dismisses the finished runs from Create's job strip, as a person tidying up.</summary>
    private static void DismissRuns(Control create) => Ui.WaitUntil(() =>
    {
        // Clicks one Dismiss per poll and finishes once none are left, so any number of finished
        // runs is handled.
        Ui.All<Button>(create, b => b.Text == "Dismiss").FirstOrDefault()?.PerformClick();
        return Ui.All<Button>(create, b => b.Text == "Dismiss").Count == 0;
    }, "the finished runs dismissed");

    /// <summary>
    /// Selects by item text on the UI thread, without Pick's enabled check.
    /// </summary>
    private static void Choose(DropDown dropDown, string text) =>
        Ui.Run(() => dropDown.SelectedIndex = dropDown.Items.ToList().FindIndex(i => i.Text == text));

    /// <summary>
    /// A mouse-down 4 pixels inside the tile's corner selects it, as a click does.
    /// </summary>
    private static void Select(Drawable tile) => Ui.Run(() => tile.PerformMouseDown(new PointF(4, 4)));

    /// <summary>Selects the tile and reads the size its detail line states.</summary>
    private static (int, int) SizeShownFor(Control page, Drawable tile)
    {
        Select(tile);
        // Takes the first "W x H" in the whole page text. For example, "1344 x 768" gives (1344,
        // 768).
        var size = Regex.Match(Ui.Text(page), @"(\d+) x (\d+)");
        Assert.True(size.Success, Ui.Text(page));
        return (int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value));
    }

    /// <summary>The page once its grid has finished loading.</summary>
    private static Control Loaded(Control page, string loading = "Loading your library")
    {
        // Waits until the page no longer shows the loading text given, which defaults to the
        // Library's.
        Ui.WaitUntil(() => !Ui.Text(page).Contains(loading), "the grid to load");
        return page;
    }

    /// <summary>
    /// Every tile Drawable in the page's ThumbnailGrid, across all groups.
    /// </summary>
    private static List<Drawable> Tiles(Control page) => Ui.All<Drawable>(Ui.Find<ThumbnailGrid>(page));

    /// <summary>Library items are captioned with their tool's id; this session's results with the tool's name.</summary>
    private static List<Drawable> LibraryTiles(Control page) => Tiles(page).Where(t => t.ToolTip.StartsWith("tool_")).ToList();

    /// <summary>Library items that are pictures: every seeded tool but the 3D one makes images.</summary>
    private static List<Drawable> ImageTiles(Control page) => LibraryTiles(page).Where(t => t.ToolTip != "tool_model").ToList();

    private static List<Drawable> SessionTiles(Control page, string toolName) => Tiles(page).Where(t => t.ToolTip == toolName).ToList();

    /// <summary>
    /// A fresh, uniquely named folder under the temp path for each call.
    /// </summary>
    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvovo-assets-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Tops the library up to <paramref name="count"/> items by running a tool through the API, when the seed has fewer.</summary>
    private static async Task FillLibraryAsync(int count)
    {
        var client = PanelSession.Shared.Client;
        // The tool's fields hash is fetched once and sent with every filler run.
        var hash = (await client.GetToolAsync("tool_concept")).ToolFieldsHash;
        async Task<int> Items() => (await client.GetLibraryAsync(100, null)).Data.Count;
        // Each call asks for 4 outputs with a new GUID string, until the shortfall measured at the
        // start is covered.
        for (var missing = count - await Items(); missing > 0; missing -= 4)
            await client.GenerateAsync("tool_concept", hash, new Dictionary<string, object> { ["prompt"] = "filler" }, 4, null, Guid.NewGuid().ToString());
        // Polls every 100 ms until the library reaches the count or Ui.Timeout passes. It returns
        // quietly on timeout, and the caller's assertions decide.
        var deadline = DateTime.UtcNow + Ui.Timeout;
        while (await Items() < count && DateTime.UtcNow < deadline) await Task.Delay(100);
    }
}
