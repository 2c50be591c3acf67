/*
 * Drives Create's tool picker and its Choose a tool browser, the generated forms, the viewport
 * capture strip and the image list field, then checks what each run would send. Dialogs, file
 * dialogs and context menus are answered by handlers set on Dialog.Answer, FileDialog.Answer and
 * ContextMenu.Answer before the click, and cleared in finally. Run clicks Generate, takes the one
 * new job from PanelSession.Shared.Jobs, stops watching it and removes it. Sent then reads its
 * GenerationRequest, so the tests inspect inputs and files without waiting for results. StartHost
 * opens Rhino on a small box model, so captures have something in view.
 */
using Eto.Drawing;
using Eto.Forms;
using LormeTor;
using LormeTor.Jobs;
using LormeTor.UI;
using LormeTor.UI.Controls;
using MelvoVo.PluginCore.Api;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.Panel;

/// <summary>Create, part 1: the tool picker and browser, the form, the viewport capture strip and the image inputs.</summary>
public class CreateInputsTests
{
    [Fact]
    public async Task Choosing_a_tool_builds_its_form_and_the_browser_finds_one_by_kit_tab_and_search()
    {
        using var host = StartHost();
        var create = await OpenCreateAsync(host);
        PickTool(create, "tool_concept");
        // The prompt is typed before switching tools, to check that it carries over to Material
        // Swap.
        Ui.Run(() => Ui.Find<TextArea>(create).Text = "brick and glass");

        string inKit = null, underTab = null, found = null;
        // Runs while the Browse dialog is open. It waits with Until, which does not hold up the UI
        // thread, so the dialog can go on loading its kits.
        Dialog.Answer = async dialog =>
        {
            Assert.Equal("Choose a tool", ((Window)dialog).Title);
            await Until(() => !Ui.Text(dialog).Contains("Loading kits"), "the kits");
            var cards = Ui.Find<KitCardGrid>(dialog);
            cards.Width = 400; // what the dialog's layout gives it: two cards a row, Architecture first
            // At this width, (60, 40) lands in the first card of the first row, which opens
            // Architecture.
            cards.PerformMouseDown(new PointF(60, 40));
            inKit = Ui.Text(dialog);
            // Switches the open kit's tab to Refine.
            Ui.Find<RadioButtonList>(dialog).SelectedKey = "Refine";
            underTab = Ui.Text(dialog);
            var search = Ui.Find<TextBox>(dialog, t => t.PlaceholderText == "Search every tool");
            // Typing in the search box searches every tool, not just the open kit.
            search.Text = "trellis";
            found = Ui.Text(dialog);
            search.Text = ""; // back to the kit's tab
            // Choosing a tile closes the browser with that tool.
            Tile(dialog, "Material Swap").PerformMouseDown(new PointF(5, 5));
        };
        try { Ui.Click(create, "Browse..."); }
        finally { Dialog.Answer = null; }

        // Inside a kit, the dialog shows a back link, the kit's name and description, and only the
        // kit's tools under the selected tab.
        Assert.Contains("< All kits\nArchitecture\nRenders and refinements for buildings.", inKit);
        Assert.Contains("Render from Viewport (Popular)", inKit);
        Assert.DoesNotContain("Concept from Prompt", inKit);
        Assert.Contains("Upscale", underTab);
        Assert.DoesNotContain("Render from Viewport", underTab);
        Assert.Contains("Searching every tool you can run.", found);
        Assert.Contains("Image to 3D Model", found); // by its model family, and outside the open kit
        Assert.DoesNotContain("Upscale", found);
        // FormMark maps a tool id to text its form shows, which the test uses to know the form is
        // built.
        Ui.WaitForText(create, TestHost.FormMark["tool_material"]);
        Assert.Equal("tool_material", Ui.Get(() => Picker(create).SelectedKey));
        Assert.Equal("brick and glass", Ui.Get(() => Ui.Find<TextArea>(create).Text)); // the prompt both tools have comes along
    }

    [Fact]
    public async Task The_form_shows_each_field_with_its_default_and_the_run_sends_what_was_entered()
    {
        using var host = StartHost();
        var create = await OpenCreateAsync(host);

        PickTool(create, "tool_upscale"); // it shares no setting with the next, so nothing carries over
        PickTool(create, "tool_render");
        // Render's form groups its fields into these three boxes, in this order.
        Assert.Equal(new[] { "Input", "Viewport image", "Settings" }, Ui.All<GroupBox>(create).Select(g => g.Text));
        Assert.Contains("Output and look", Ui.Text(create));
        var prompt = Ui.Find<TextArea>(create);
        // Every DropDown except the tool picker, in form order: magic mode, size, style.
        var drops = Ui.All<DropDown>(create, d => !IsPicker(d));
        var (magic, size, style) = (drops[0], drops[1], drops[2]);
        var match = Ui.Find<CheckBox>(create, c => c.Text == "Match the viewport");
        var seed = Ui.Find<TextBox>(create, t => t.PlaceholderText == "Random");
        // The defaults the form starts with: prompt text, magic mode OFF, landscape size, photo
        // style, match on, empty seed.
        Assert.Equal(("a modern house at dusk, photoreal", "OFF", "landscape-1344", "photo", true, ""),
            Ui.Get(() => (prompt.Text, magic.SelectedKey, size.SelectedKey, style.SelectedKey, match.Checked == true, seed.Text)));
        // The strength readout at its default.
        Assert.Contains("0.60", Ui.Text(create));
        Ui.Run(() =>
        {
            prompt.Text = "a brick villa";
            magic.SelectedKey = "AUTO";
            match.Checked = false;
            size.SelectedKey = "portrait-1344";
            // Slider position 17 appears in the request as strength 0.85.
            Ui.Find<Slider>(create).Value = 17;
            style.SelectedKey = "clay";
            seed.Text = "1234";
        });
        var sent = Sent(Run(create, "tool_render")).Inputs;
        // The prompt is sent as its value plus the magic mode. The size key is sent as width and
        // height: portrait-1344 gives 768 by 1344.
        Assert.Equal(new Dictionary<string, object> { ["value"] = "a brick villa", ["magicMode"] = "AUTO" }, sent["prompt"]);
        Assert.Equal(new Dictionary<string, object> { ["width"] = 768, ["height"] = 1344 }, sent["size"]);
        // Whole numbers arrive as long, so the seed typed as "1234" is sent as 1234L.
        Assert.Equal((0.85, "clay", 1234L), (sent["strength"], sent["style"], sent["seed"]));
        // The viewport image is not inline data. It is a reference to the first multipart file.
        Assert.Equal(InputRef.Multipart(0), sent["image"]);

        PickTool(create, "tool_sketch");
        Assert.Contains("Sketch\nWorks best on clean line views.", Ui.Text(create));
        var weight = Ui.Find<NumericStepper>(create);
        Assert.Equal(2, Ui.Get(() => weight.Value));
        // Sets the stepper and the caption text box in one UI call.
        Ui.Run(() => (weight.Value, Ui.Find<TextBox>(create).Text) = (4, "north elevation"));
        sent = Sent(Run(create, "tool_sketch")).Inputs;
        Assert.Equal((4L, "north elevation"), (sent["weight"], sent["caption"]));

        PickTool(create, "tool_material");
        Assert.Contains("Material (required)", Ui.Text(create));
        var boxes = Ui.All<CheckBox>(create);
        // The surface boxes start with only Walls ticked, and Keep background starts on.
        Assert.Equal(new[] { "Walls:True", "Floor:False", "Roof:False", "Keep background:True" }, Ui.Get(() => boxes.Select(b => b.Text + ":" + b.Checked)));
        var areas = Ui.All<TextArea>(create);
        // areas[0] is the material prompt and areas[1] the notes. boxes[2] ticks Roof, and
        // boxes[3] clears Keep background.
        Ui.Run(() => (areas[0].Text, boxes[2].Checked, boxes[3].Checked, areas[1].Text) = ("oak cladding", true, false, "north side only"));
        var job = Run(create, "tool_material");
        sent = Sent(job).Inputs;
        Assert.Contains(new KeyValuePair<string, string>("Surfaces", "Walls, Roof"), job.Settings); // as the result window lists it
        Assert.Equal(("oak cladding", false, "north side only"), (sent["prompt"], sent["keep_background"], sent["notes"]));
        // Ticked surfaces are sent as lower-case keys, in the order of the boxes.
        Assert.Equal(new object[] { "walls", "roof" }, sent["materials"]);
        Assert.Equal(new object[] { InputRef.Multipart(0) }, sent["images"]);

        PickTool(create, "tool_concept");
        // Concept's seed box starts at 42 rather than empty.
        Assert.Equal("42", Ui.Get(() => Ui.Find<TextBox>(create, t => t.PlaceholderText == "Random").Text));
        Ui.Run(() =>
        {
            (Ui.All<TextArea>(create)[0].Text, Ui.All<TextArea>(create)[1].Text) = ("a lamp", "blurry");
            // Click the steps readout, type an exact value, click away.
            Ui.Find<Label>(create, l => l.Text == "30").PerformMouseDown(new PointF(2, 2));
            // The clicked readout shows a TextBox holding 30. Moving focus away commits the typed
            // 45.
            Ui.Find<TextBox>(create, t => t.Text == "30").Text = "45";
            Ui.All<TextArea>(create)[0].Focus();
        });
        sent = Sent(Run(create, "tool_concept")).Inputs;
        Assert.Equal(("blurry", 45L, 42L), (sent["negative"], sent["steps"], sent["seed"]));

        PickTool(create, "tool_model");
        var quality = Ui.Find<RadioButtonList>(create);
        // The quality radio list starts on standard, and the key chosen is sent as is.
        Assert.Equal("standard", Ui.Get(() => quality.SelectedKey));
        Ui.Run(() => quality.SelectedKey = "draft");
        Assert.Equal("draft", Sent(Run(create, "tool_model")).Inputs["quality"]);
    }

    [Fact]
    public async Task The_capture_strip_offers_the_views_captures_live_pins_previews_and_clears()
    {
        using var host = StartHost();
        var create = await OpenCreateAsync(host);
        PickTool(create, "tool_render");
        var strip = Ui.Find<ViewportStripView>(create);
        var preview = Ui.Find<ImageSlot>(strip);
        var field = Ui.Find<ImageFieldView>(create);
        Window opened = null;
        EventHandler<EventArgs> onOpened = (w, _) => opened = (Window)w;
        Window.Opened += onOpened;
        // Saved here and restored in finally, in case the test changes it.
        var showPreview = PluginSettings.ShowCapturePreview;
        try
        {
            Ui.Run(() => Ui.Find<Expander>(create).Expanded = true);
            // The first four strip buttons are the named views. The selected one is drawn as an
            // AccentButton.
            Assert.Equal(new[] { "Top", "Front", "Right", "Perspective" }, Ui.All<Button>(strip).Take(4).Select(b => b.Text));
            Assert.Equal("Perspective", Ui.Find<AccentButton>(strip).Text); // Rhino's active view
            Assert.Equal("Perspective, 1344 x 768", Ui.Get(() => preview.Caption)); // the declared size nearest 900 x 600
            Assert.Contains("Output follows the viewport: 1344 x 768.", Ui.Text(create));

            Ui.Click(strip, "Top");
            // Clicking a view makes it the selected one and recaptures at the current output size.
            Assert.Equal("Top", Ui.Find<AccentButton>(strip).Text);
            Assert.Equal((1344, 768), Ui.Get(() => (preview.Image.Width, preview.Image.Height)));
            Ui.Run(() => // live: another output size recaptures at it
            {
                Ui.Find<CheckBox>(create, c => c.Text == "Match the viewport").Checked = false;
                // Found by its current key, landscape-1344, which only the size drop-down holds.
                Ui.Find<DropDown>(create, d => d.SelectedKey == "landscape-1344").SelectedKey = "portrait-1344";
            });
            Assert.Equal("Top, 768 x 1344", Ui.Get(() => preview.Caption));

            // Capture pins it into the image field: sent as a file, and kept in Uploads.
            Ui.Click(strip, "Capture");
            Ui.WaitForText(create, "Captured Top at 768 x 1344.");
            // Capture adds exactly one image to the field, holding the label, size, bytes and file
            // name.
            var pinned = Ui.Get(() => field.Images.Single());
            Assert.Equal(("Top", 768, 1344), (pinned.Label, pinned.Width, pinned.Height));
            // Polls the uploads through the API rather than the UI, by the pinned image's file
            // name.
            await Until(async () => (await PanelSession.Shared.Client.GetUploadsAsync(50, null)).Data.Any(u => u.Name == pinned.FileName), "the capture in Uploads");
            // The run sends the pinned bytes as its only file.
            Assert.Equal(pinned.Bytes, Sent(Run(create, "tool_render")).Files.Single().Bytes);

            Ui.Run(() => preview.Width = 300); // the width the panel's layout gives it
            Ui.Run(() => preview.PerformMouseDown(new PointF(268, 10))); // the magnifier
            Assert.Equal("Top", opened?.Title);
            Ui.Run(() => opened.Close());
            Ui.Run(() => preview.PerformMouseDown(new PointF(290, 10))); // the cross
            // Clearing the capture also stops the output size from following the viewport.
            Ui.WaitForText(create, "Viewport capture cleared. The output size no longer follows the viewport.");
            Assert.Null(Ui.Get(() => preview.Image));
            Assert.Single(Ui.Get(() => field.Images)); // what was pinned stays pinned
        }
        finally
        {
            Window.Opened -= onOpened;
            PluginSettings.ShowCapturePreview = showPreview;
        }
    }

    [Fact]
    public async Task An_image_from_the_Library_is_sent_by_its_id()
    {
        using var host = StartHost();
        var create = await OpenCreateAsync(host);
        var field = FreshMaterialForm(create);
        Dialog.Answer = async dialog =>
        {
            Assert.Equal("Use a past result", ((Window)dialog).Title);
            await Until(() => Ui.All<Drawable>(dialog, d => d.ToolTip == "tool_render").Count > 0, "the library");
            Tile(dialog, "tool_render").PerformMouseDown(new PointF(5, 5));
            Ui.Click(dialog, "Use this image");
        };
        try { AddFrom(create, "From library..."); }
        finally { Dialog.Answer = null; }

        // Images[0] is the capture made for the form, and Images[1] is the item just added.
        var added = Ui.Get(() => field.Images[1]);
        Assert.Equal("tool_render", added.Label);
        var run = Sent(Run(create, "tool_material"));
        // The capture goes as Multipart(0) and the library pick by its item id.
        Assert.Equal(new[] { InputRef.Multipart(0), InputRef.Library(added.LibraryItemId) }, run.Inputs["images"]);
        Assert.Single(run.Files); // only the capture travels as a file
    }

    [Fact]
    public async Task An_image_uploaded_from_the_Uploads_picker_is_sent_by_its_upload_id()
    {
        using var host = StartHost();
        var create = await OpenCreateAsync(host);
        var field = FreshMaterialForm(create);
        var png = PngFile(64, 48);
        // Serves the "Upload from disk..." button inside the Use an upload dialog.
        FileDialog.Answer = _ => png;
        Dialog.Answer = async dialog =>
        {
            Assert.Equal("Use an upload", ((Window)dialog).Title);
            Ui.Click(dialog, "Upload from disk...");
            // The new upload's tile carries the file's name, so the test waits for it before
            // selecting it.
            await Until(() => Ui.All<Drawable>(dialog, d => d.ToolTip == Path.GetFileName(png)).Count > 0, "the new upload");
            Tile(dialog, Path.GetFileName(png)).PerformMouseDown(new PointF(5, 5));
            Ui.Click(dialog, "Use this image");
        };
        try { AddFrom(create, "From uploads..."); }
        finally { (Dialog.Answer, FileDialog.Answer) = (null, null); File.Delete(png); }

        var added = Ui.Get(() => field.Images[1]);
        Assert.Equal((Path.GetFileName(png), 64, 48), (added.Label, added.Width, added.Height));
        // The second entry in the list sent is the upload, referenced by its upload id.
        Assert.Equal(InputRef.Upload(added.UploadId), ((IList<object>)Sent(Run(create, "tool_material")).Inputs["images"])[1]);
    }

    [Fact]
    public async Task An_image_file_is_sent_as_a_file_with_its_own_bytes()
    {
        using var host = StartHost();
        var create = await OpenCreateAsync(host);
        var field = FreshMaterialForm(create);
        var png = PngFile(80, 60);
        var bytes = File.ReadAllBytes(png);
        string title = null;
        // Records the dialog's title before answering with the PNG path.
        FileDialog.Answer = dialog => { title = dialog.Title; return png; };
        try { AddFrom(create, "From file..."); }
        finally { FileDialog.Answer = null; File.Delete(png); }

        Assert.Equal("Add an image", title);
        Assert.Equal(Path.GetFileName(png), Ui.Get(() => field.Images[1].Label));
        var run = Sent(Run(create, "tool_material"));
        // A file from disk joins the capture as the second multipart file, sent with its own
        // bytes, content type and file name.
        Assert.Equal(InputRef.Multipart(1), ((IList<object>)run.Inputs["images"])[1]);
        Assert.Equal(bytes, run.Files[1].Bytes);
        Assert.Equal(("image/png", Path.GetFileName(png)), (run.Files[1].ContentType, run.Files[1].FileName));
    }

    // ---- acting as a person

    /// <summary>Signed in with tokens, the panel open on Create, its first tool's form built.</summary>
    private static async Task<TabPage> OpenCreateAsync(TestHost host)
    {
        // ReadyPanelAsync signs in. Pages[0] is taken to be Create and is brought forward.
        var tabs = Ui.Find<TabControl>(await host.ReadyPanelAsync());
        var create = Ui.Get(() => tabs.Pages[0]);
        Ui.Run(() => tabs.SelectedPage = create);
        return create;
    }

    /// <summary>
    /// Only the tool picker lists tool_render among its items, which sets it apart from a form's
    /// own drop-downs.
    /// </summary>
    private static bool IsPicker(DropDown d) => d.Items.Any(i => i.Key == "tool_render");

    private static DropDown Picker(Control create) => Ui.Find<DropDown>(create, IsPicker);

    private static void PickTool(Control create, string id)
    {
        Ui.Run(() => Picker(create).SelectedKey = id);
        // Waits for text from the new tool's form, so the callers find its controls built.
        Ui.WaitForText(create, TestHost.FormMark[id]);
    }

    /// <summary>Material Swap's form, its list of images holding just the view captured for it.</summary>
    private static ImageFieldView FreshMaterialForm(Control create)
    {
        PickTool(create, "tool_concept"); // it has no image to carry over
        PickTool(create, "tool_material");
        Ui.Run(() => Ui.Find<TextArea>(create).Text = "oak cladding");
        var field = Ui.Find<ImageFieldView>(create);
        // The only image present is the Perspective capture that the form makes for itself.
        Assert.Equal("Perspective", Ui.Get(() => field.Images.Single().Label));
        return field;
    }

    /// <summary>The list field's [+], answered with one of its menu's sources.</summary>
    private static void AddFrom(Control create, string source)
    {
        string[] offered = null;
        // Records every item in the [+] menu and answers with the one named by the source.
        ContextMenu.Answer = menu =>
        {
            offered = menu.Items.Select(i => i.Text).ToArray();
            return menu.Items.First(i => i.Text == source);
        };
        try { Ui.Click(create, "+"); }
        finally { ContextMenu.Answer = null; }
        // The menu must offer these four sources, in this order.
        Assert.Equal(new[] { "Capture the view", "From library...", "From uploads...", "From file..." }, offered);
    }

    /// <summary>A grid cell's picture, found by the caption it carries.</summary>
    private static Drawable Tile(Control root, string caption) => Ui.Find<Drawable>(root, d => d.ToolTip == caption);

    /// <summary>Clicks Generate and returns the run, which is then let go of as Stop watching does.</summary>
    private static GenerationJob Run(Control create, string toolId)
    {
        var jobs = PanelSession.Shared.Jobs;
        // The job list before the click. The single job not in it afterwards is this run.
        var before = jobs.Jobs;
        Ui.WaitUntil(() => Ui.Button(create, "Generate").Enabled, "Generate to be enabled");
        Ui.Click(create, "Generate");
        var job = jobs.Jobs.Single(j => !before.Contains(j));
        // Stops watching and removes the job on the UI thread, so it leaves the job list before
        // the tool id is checked.
        Ui.Run(() => { job.StopWatching(); jobs.Remove(job); });
        Assert.Equal(toolId, job.ToolId);
        return job;
    }

    /// <summary>What the run sent: its inputs and files.</summary>
    private static GenerationRequest Sent(GenerationJob job) => (GenerationRequest)job.Request;

    /// <summary>Waits without holding up the UI thread, so a modal dialog's own work runs meanwhile.</summary>
    private static Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);

    private static async Task Until(Func<Task<bool>> condition, string what)
    {
        // Checks every 50 ms, and throws a TimeoutException naming what once Ui.Timeout has
        // passed.
        for (var deadline = DateTime.UtcNow + Ui.Timeout; !await condition(); await Task.Delay(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
    }

    private static string PngFile(int width, int height)
    {
        // A randomly named PNG under the temp path, which the callers delete in finally.
        var path = Path.Combine(Path.GetTempPath(), "facade-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
        using var bitmap = new System.Drawing.Bitmap(width, height);
        // A solid fill gives a real PNG of the requested size.
        using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.SteelBlue);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>Rhino with a small box model open, so a capture shows something.</summary>
    private static TestHost StartHost()
    {
        var path = Path.Combine(Path.GetTempPath(), "melvovo-box-" + Guid.NewGuid().ToString("N") + ".obj");
        // A 40 by 20 by 10 box made of six four-sided faces.
        File.WriteAllLines(path, new[] { "o box", "v 0 0 0", "v 40 0 0", "v 40 20 0", "v 0 20 0", "v 0 0 10", "v 40 0 10", "v 40 20 10",
            "v 0 20 10", "f 1 2 3 4", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8" });
        // The temp OBJ is deleted once the TestHost constructor returns or throws.
        try { return new TestHost(path); }
        finally { File.Delete(path); }
    }
}
