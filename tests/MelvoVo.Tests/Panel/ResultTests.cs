/*
 * Tests for what happens after a run: the result window's viewer, its actions (save, send, use as
 * input, reuse), paging between two outputs, the 3D-model offer and insertion through Rhino's
 * command line, and the preview window opened from an uploaded image. Each test drives the panel
 * through TestHost and the Ui helpers, and it gets at windows through OpenedWindows. OpenedWindows
 * records every window shown via Window.Opened, so a test can take the windows a click opened and
 * close them all when it is disposed. Static hooks such as FileDialog.Answer, Dialog.Answer,
 * TestApi.Server.Network and PluginSettings are set per test and reset in finally, along with the
 * job strip. Pixel checks read the viewer's last painted frame.
 */
using Eto.Drawing;
using Eto.Forms;
using LormeTor;
using LormeTor.Jobs;
using LormeTor.UI;
using LormeTor.UI.Controls;
using MelvoVo.Tests.TestSupport;
using Rhino;
using Xunit;

namespace MelvoVo.Tests.Panel;

/// <summary>The result window, the image preview window, the model-ready offer and inserting a model.</summary>
public class ResultTests
{
    /// <summary>
    /// Also how Picker finds the tool picker: as the dropdown that lists this item.
    /// </summary>
    private const string Render = "Render from Viewport";
    /// <summary>
    /// Also the name of the layer under "MelvoVo" that the inserted model must land on.
    /// </summary>
    private const string Model = "Image to 3D Model";

    [Fact]
    public async Task An_image_result_shows_at_100_percent_wipes_against_its_capture_and_is_saved_sent_used_and_reused()
    {
        using var opened = new OpenedWindows();
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Render, "Viewport image");
        var saveTo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        string suggested = null;
        // Records the file name the save dialog suggested. It is compared later with the name of
        // the upload that Send creates.
        FileDialog.Answer = dialog => { suggested = dialog.FileName; return saveTo; };
        try
        {
            Ui.Run(() => Prompt(create).Text = "a stone bridge at dawn");
            // The capture's caption is kept so Reuse can be checked to put it back after Use as
            // input has replaced it.
            var captured = Ui.Get(() => PrimarySlot(create).Caption);
            var output = Run(create, Render).Outputs[0];
            var window = opened.OpenedBy<ResultWindow>(() => Ui.Click(create, "View"))[0];
            // Use as input being enabled is taken as the sign that the full-resolution result has
            // loaded.
            Ui.WaitUntil(() => Ui.Button(window, "Use as input").Enabled, "the full-resolution result");

            // The window lays the viewer out wide and low, so a fitted picture leaves canvas on its left.
            var viewer = Ui.Find<ResultViewer>(window);
            // 600 by 100: a fitted picture is limited by the height and leaves canvas at its
            // sides. Pixel (3, 50) is on the left edge of the middle row.
            Ui.Run(() => viewer.Size = new Size(600, 100));
            // At 100% the image covers the left edge, so that pixel is not the canvas colour;
            // fitted again, it is.
            Tick(window, "100%", true);
            Assert.NotEqual(Theme.Canvas.ToArgb(), Pixel(viewer, 3, 50));
            Tick(window, "100%", false);
            Assert.Equal(Theme.Canvas.ToArgb(), Pixel(viewer, 3, 50));

            // Compare: the seam starts halfway, follows a drag, and stays put once the button is up.
            Tick(window, "Compare with the capture", true);
            // The seam starts at half of the 600-pixel width; ±2 allows for the seam's thickness.
            Assert.InRange(SeamAt(viewer), 298, 302);
            // A press at x=150 moves the seam there, and dragging to 450 carries it along.
            Ui.Run(() => viewer.PerformMouseDown(new PointF(150, 50)));
            Assert.InRange(SeamAt(viewer), 148, 152);
            Ui.Run(() => viewer.PerformMouseMove(new PointF(450, 50)));
            Assert.InRange(SeamAt(viewer), 448, 452);
            // After the button is released, a move to x=100 must leave the seam at 450.
            Ui.Run(() => { viewer.PerformMouseUp(new PointF(450, 50)); viewer.PerformMouseMove(new PointF(100, 50)); });
            Assert.InRange(SeamAt(viewer), 448, 452);

            Ui.Click(window, "Save as...");
            Ui.WaitForText(window, "Saved to " + saveTo);
            // The same output is downloaded again to check that the saved file matches it byte for
            // byte.
            var bytes = await PanelSession.Shared.Client.DownloadAsync(output.Url);
            Assert.Equal(bytes, File.ReadAllBytes(saveTo));

            Ui.Click(window, "Send to MelvoVo");
            Ui.WaitForText(window, "Saved to your uploads");
            // The first upload returned is taken as the one Send just made.
            var upload = (await PanelSession.Shared.Client.GetUploadsAsync(5, null)).Data[0];
            // One tuple assertion checks both that the upload's name is the suggested file name
            // and that its size is the downloaded length.
            Assert.Equal((suggested, (long?)bytes.Length), (upload.Name, upload.SizeBytes));

            Ui.Click(window, "Use as input");
            Assert.False(Ui.Get(() => window.Visible));
            // The caption reads "<tool> (<width>x<height>)"; an 800 by 600 output would read
            // "Render from Viewport (800x600)".
            Ui.WaitUntil(() => PrimarySlot(create).Caption == $"{Render} ({output.Width}x{output.Height})", "the result in the image field");

            // Reuse puts the run's own prompt and capture back over what has changed since.
            Ui.Run(() => Prompt(create).Text = "something else");
            // View may show more than one ResultWindow. Reuse is clicked only in those that are
            // still visible.
            foreach (var again in opened.OpenedBy<ResultWindow>(() => Ui.Click(create, "View")))
                Ui.Run(() => { if (again.Visible) Ui.Click(again, "Reuse inputs"); });
            // Both the prompt and the captured image must come back to what the run used.
            Ui.WaitUntil(() => Prompt(create).Text == "a stone bridge at dawn" && PrimarySlot(create).Caption == captured, "the run's inputs back in Create");
        }
        finally
        {
            FileDialog.Answer = null;
            File.Delete(saveTo);
            TestHost.ClearJobStrip(create);
        }
    }

    [Fact]
    public async Task Paging_a_run_of_two_saves_the_output_paged_to_though_the_other_one_downloads_after_it()
    {
        using var opened = new OpenedWindows();
        using var host = new TestHost();
        // This test does not pick a tool itself; the run below names its tool directly.
        var tabs = Ui.Find<TabControl>(await host.ReadyPanelAsync());
        var create = Ui.Get(() => tabs.Pages[0]);
        TestHost.ClearJobStrip(create);
        var saveTo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // Holds back the download of the newest output until the test releases it.
        var held = new TaskCompletionSource<bool>();
        try
        {
            // Neither the panel nor MelvoVoGenerate asks for two results, so the run goes to their queue directly.
            var hash = (await PanelSession.Shared.Client.GetToolAsync("tool_concept")).ToolFieldsHash;
            var job = PanelSession.Shared.Jobs.Submit(new GenerationRequest("tool_concept", "Concept from Prompt", hash,
                new Dictionary<string, object> { ["prompt"] = "two desk lamps" }, null, 2));
            // The strip shows the run as done even though it was not started from the form.
            Ui.WaitForText(create, "Concept from Prompt: done");

            // The window opens on the newest output, whose download a slow network holds back.
            var (first, newest) = (job.Outputs[0].Url, job.Outputs[1].Url);
            // Delays only the request for the newest output's path; every other path is answered
            // at once.
            TestApi.Server.Network = path => path == new Uri(newest).AbsolutePath ? held.Task : Task.CompletedTask;
            var window = opened.OpenedBy<ResultWindow>(() => Ui.Click(create, "View"))[0];
            // The window opens on the newest output, "2 of 2", whose download is the held one.
            Ui.WaitForText(window, "2 of 2");
            Ui.Click(window, "Previous");
            // Waits for the first output to be shown in full while the newest one's download is
            // still held.
            Ui.WaitUntil(() => Ui.Text(window).Contains("1 of 2") && Ui.Button(window, "Use as input").Enabled, "the first output at full size");

            // Releases the held download, so the newest output now arrives after the one paged to.
            held.SetResult(true);
            await PanelSession.Shared.Client.DownloadAsync(newest); // answered after the held one, which has landed by now
            FileDialog.Answer = _ => saveTo;
            Ui.Click(window, "Save as...");
            Ui.WaitForText(window, "Saved to " + saveTo);
            // The saved file must match the first output, the one shown, not the newest one that
            // arrived last.
            Assert.Equal(await PanelSession.Shared.Client.DownloadAsync(first), File.ReadAllBytes(saveTo));
        }
        finally
        {
            // Clears the network hook and releases the held download even if the test failed
            // earlier, so no download waits forever.
            TestApi.Server.Network = null;
            held.TrySetResult(true);
            FileDialog.Answer = null;
            File.Delete(saveTo);
            TestHost.ClearJobStrip(create);
        }
    }

    [Fact]
    public async Task Declining_the_model_offer_for_good_leaves_the_result_window_to_insert_it_where_Rhino_asks()
    {
        using var opened = new OpenedWindows();
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Model, "Object image");
        // Turned on so that a model run raises the model-ready offer.
        PluginSettings.OfferInsertWhenModelReady = true;
        // Handles only the model-ready dialog: it ticks "Don't ask again", then declines. Returns
        // null for every dialog.
        Dialog.Answer = dialog =>
        {
            if (dialog is ModelReadyDialog)
            {
                Ui.Find<CheckBox>(dialog, c => c.Text == "Don't ask again").Checked = true;
                Ui.Click(dialog, "Not now");
            }
            return null;
        };
        try
        {
            Run(create, Model);
            // Declining with the box ticked must switch the offer setting off.
            Ui.WaitUntil(() => !PluginSettings.OfferInsertWhenModelReady, "\"Don't ask again\" to turn the offer off");

            var window = opened.OpenedBy<ResultWindow>(() => Ui.Click(create, "View"))[0];
            Ui.WaitForText(window, "3D model results cannot be previewed here.");
            // Rhino's history length before the click, so WaitFor only matches prompts that come
            // after it.
            var from = host.Rhino.History.Length;
            Ui.Click(window, "Insert into model");
            Assert.True(host.Rhino.WaitFor("Insertion point for the model", Ui.Timeout, from), host.Rhino.History);
            // Empty answers take each prompt's defaults. The box check below expects the model
            // centred on the origin with its base at z=0.
            host.Type("", "Longest dimension");
            host.Type("", "MelvoVo: inserted 1 object, selected and on its own layer.");

            var box = InsertedModel();
            // Values are rounded to 6 places so floating-point noise does not fail the comparison.
            Assert.Equal((0.0, 0.0, 0.0), (Math.Round(box.Center.X, 6), Math.Round(box.Center.Y, 6), Math.Round(box.Min.Z, 6)));
        }
        finally
        {
            Dialog.Answer = null;
            // Turns the offer setting back on for later tests, and CancelCommand leaves no Insert
            // prompt open.
            PluginSettings.OfferInsertWhenModelReady = true;
            CancelCommand(host);
            TestHost.ClearJobStrip(create);
        }
    }

    [Fact]
    public async Task Accepting_the_model_offer_asks_where_and_how_big_then_places_the_model_on_a_MelvoVo_layer()
    {
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Model, "Object image");
        PluginSettings.OfferInsertWhenModelReady = true;
        // Counts the offers so that only the first is accepted.
        var offers = 0;
        // A second panel Rhino re-created may ask as well: the first offer is taken, any other declined.
        Dialog.Answer = dialog =>
        {
            // The first model-ready offer is accepted and any later one declined. Null is returned
            // for every dialog.
            if (dialog is ModelReadyDialog) Ui.Click(dialog, ++offers == 1 ? "Insert into model" : "Not now");
            return null;
        };
        try
        {
            var from = host.Rhino.History.Length;
            Ui.Click(create, "Generate");
            Assert.True(host.Rhino.WaitFor("Insertion point for the model", Ui.Timeout, from), host.Rhino.History);
            // Insertion at (10, 20, 0) with a longest side of 50 mm.
            host.Type("10,20,0", "Longest dimension in mm");
            host.Type("50", "MelvoVo: inserted 1 object, selected and on its own layer.");

            var box = InsertedModel();
            // The longest extent of the box across X, Y and Z. It should equal the 50 typed above.
            var longest = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
            // The model is centred on the typed point in X and Y, rests on z=0, and is scaled to
            // 50 on its longest side.
            Assert.Equal((10.0, 20.0, 0.0, 50.0), (Math.Round(box.Center.X, 6), Math.Round(box.Center.Y, 6), Math.Round(box.Min.Z, 6), Math.Round(longest, 6)));
        }
        finally
        {
            Dialog.Answer = null;
            CancelCommand(host);
            TestHost.ClearJobStrip(create);
        }
    }

    [Fact]
    public async Task Viewing_an_upload_in_the_image_field_opens_it_downloaded_at_full_size()
    {
        using var opened = new OpenedWindows();
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Render, "Viewport image");
        // A short unique file name, so the upload's caption can be told from those of other runs.
        var name = "preview-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
        // A solid 900 by 600 PNG, so the full-size check can compare exact dimensions.
        await PanelSession.Shared.Client.CreateUploadAsync(Png(900, 600), name, "image/png");
        // In the uploads picker, the newest upload is the first picture: double-click it once its thumbnail is in.
        Dialog.Answer = async dialog =>
        {
            // Only the uploads picker is handled; any other dialog returns at once.
            if (dialog is not AssetPickerDialog) return;
            // Polls every 50 ms, until the deadline, for the first picture that has been painted.
            var deadline = DateTime.UtcNow + Ui.Timeout;
            Drawable picture;
            while ((picture = Ui.All<Drawable>(dialog).FirstOrDefault()) is not { Painted: not null } && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            // Press, release and double-click at one point. The `?.` skips them if no picture
            // showed up before the deadline.
            picture?.PerformMouseDown(new PointF(10, 10));
            picture?.PerformMouseUp(new PointF(10, 10));
            picture?.PerformMouseDoubleClick(new PointF(10, 10));
        };
        try
        {
            Ui.Click(create, "Uploads...");
            Ui.WaitUntil(() => PrimarySlot(create).Caption == name + " (900x600)", "the upload in the image field");

            // The magnifier sits at the slot's top right (the panel lays the slot out 300 wide).
            var slot = Ui.Get(() => PrimarySlot(create));
            // The slot holds a reduced image narrower than the 900-pixel upload, so the full-size
            // check below has something to show.
            Assert.True(Ui.Get(() => slot.Image.Width) < 900);
            var window = opened.OpenedBy<ImagePreviewWindow>(() => Ui.Run(() =>
            {
                // The width is set to 300 so that x=268 lands on the magnifier at the top right.
                slot.Width = 300;
                slot.PerformMouseDown(new PointF(268, 10));
            }))[0];
            // The preview window is titled with the upload's name.
            Assert.Equal(name, Ui.Get(() => window.Title));
            var viewer = Ui.Find<ResultViewer>(window);
            // The preview counts as loaded once the viewer holds the full 900 by 600 image, not
            // the slot's smaller copy.
            Ui.WaitUntil(() => viewer.Image.Width == 900 && viewer.Image.Height == 600, "the full-size image");

            Ui.Click(window, "Close");
            Assert.False(Ui.Get(() => window.Visible));
        }
        finally
        {
            Dialog.Answer = null;
            Ui.Click(create, "Capture"); // the field holds a capture again, as the other tests find it
            TestHost.ClearJobStrip(create);
        }
    }

    // ---- acting on the panel

    /// <summary>Signed in with tokens, the panel open on Create with <paramref name="tool"/> picked and its image captured.</summary>
    private static async Task<Control> OpenToolAsync(TestHost host, string tool, string imageLabel)
    {
        // Uses the default balance.
        var tabs = Ui.Find<TabControl>(await host.ReadyPanelAsync());
        Ui.Run(() => tabs.SelectedIndex = 0);
        var create = Ui.Get(() => tabs.Pages[0]);
        Ui.WaitUntil(() => Picker(create) is { Enabled: true }, "the tool picker");
        TestHost.ClearJobStrip(create);
        // The picker's key is set by looking up the wanted tool's item text.
        Ui.Run(() => Picker(create).SelectedKey = Picker(create).Items.First(i => i.Text == tool).Key);
        // The form counts as shown once a GroupBox with the given image label appears.
        Ui.WaitUntil(() => Ui.All<GroupBox>(create, g => g.Text == imageLabel).Count > 0, $"the {tool} form");
        // Captures only when the primary field is empty, so an existing capture is kept.
        if (Ui.Get(() => PrimarySlot(create).IsEmpty)) Ui.Click(create, "Capture");
        // Returns only once Generate is enabled, so a test can click it straight away.
        Ui.WaitUntil(() => Ui.Button(create, "Generate").Enabled, "Generate");
        return create;
    }

    /// <summary>
    /// Relies on OpenToolAsync having cleared the strip, so the finished run is the only job.
    /// </summary>
    private static GenerationJob Run(Control create, string tool)
    {
        Ui.Click(create, "Generate");
        Ui.WaitForText(create, tool + ": done");
        return PanelSession.Shared.Jobs.Jobs.Single();
    }

    private static DropDown Picker(Control create) =>
        Ui.All<DropDown>(create, d => d.Items.Any(i => i.Text == Render)).FirstOrDefault();

    private static TextArea Prompt(Control create) => Ui.Find<TextArea>(create);

    /// <summary>The primary image field's one large slot.</summary>
    private static ImageSlot PrimarySlot(Control create) => Ui.Find<ImageSlot>(create, s => s.Height == 200);

    /// <summary>
    /// Ticking goes through the CheckBox's Checked property on the UI thread.
    /// </summary>
    private static void Tick(Control window, string text, bool on) =>
        Ui.Run(() => Ui.Find<CheckBox>(window, c => c.Text == text).Checked = on);

    /// <summary>
    /// Reads the frame the Drawable last painted, not the screen, as an ARGB int.
    /// </summary>
    private static int Pixel(Drawable drawable, int x, int y) => Ui.Get(() => drawable.Painted.GetPixel(x, y).ToArgb());

    /// <summary>Where the accent-coloured seam crosses the middle row of what the viewer last painted, or -1.</summary>
    private static double SeamAt(Drawable viewer) => Ui.Get(() =>
    {
        // Scans the middle row for pixels within 0.05 of the accent colour in each channel and
        // averages their x. For example, pixels at 299, 300 and 301 give 300.
        var frame = viewer.Painted;
        var accent = Theme.Accent;
        var xs = Enumerable.Range(0, frame.Width).Where(x =>
        {
            var c = frame.GetPixel(x, frame.Height / 2);
            return Math.Abs(c.R - accent.R) < 0.05 && Math.Abs(c.G - accent.G) < 0.05 && Math.Abs(c.B - accent.B) < 0.05;
        }).ToList();
        return xs.Count == 0 ? -1 : xs.Average();
    });

    /// <summary>The one model in the document, checked to be selected on the tool's layer under "MelvoVo"; its box.</summary>
    private static Rhino.Geometry.BoundingBox InsertedModel()
    {
        // Single fails unless the document holds exactly one object.
        var doc = RhinoDoc.ActiveDoc;
        var model = Assert.Single(doc.Objects);
        // The layer is looked up by its full path "MelvoVo::Image to 3D Model".
        Assert.Equal(doc.Layers.FindByFullPath("MelvoVo::" + Model, -1), model.Attributes.LayerIndex);
        // IsSelected returns an int; any nonzero value means the object is selected.
        Assert.NotEqual(0, model.IsSelected(true));
        return model.Geometry.GetBoundingBox(true);
    }

    private static byte[] Png(int width, int height)
    {
        // A solid-colour bitmap of the given size, saved as PNG bytes.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgba);
        using (var graphics = new Graphics(bitmap)) graphics.Clear(Color.FromArgb(40, 160, 90));
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>Leaves the command line free: a prompt a failed test left open is cancelled.</summary>
    private static void CancelCommand(TestHost host)
    {
        // If Rhino is idle within a second, no prompt is open. Otherwise "!" cancels the running
        // command, and the method waits for idle.
        if (host.Rhino.WaitForIdle(TimeSpan.FromSeconds(1))) return;
        host.Rhino.Type("!");
        host.Rhino.WaitForIdle(Ui.Timeout);
    }

    /// <summary>Windows opened with Show while a test runs (closed when it ends).</summary>
    private sealed class OpenedWindows : IDisposable
    {
        /// <summary>
        /// Filled from the Opened event and read through Ui.Get, so the list is read on the UI
        /// thread.
        /// </summary>
        private readonly List<Window> _windows = new();

        public OpenedWindows() => Window.Opened += OnOpened;

        private void OnOpened(object sender, EventArgs e) => _windows.Add((Window)sender);

        /// <summary>Does <paramref name="act"/> and returns the windows of type <typeparamref name="T"/> it opened.</summary>
        public List<T> OpenedBy<T>(Action act) where T : Window
        {
            // The count before the action, so only windows shown after it are returned. The wait
            // ends when at least one of type T has appeared.
            var before = Ui.Get(() => _windows.Count);
            act();
            Ui.WaitUntil(() => _windows.Skip(before).OfType<T>().Any(), "a " + typeof(T).Name);
            return Ui.Get(() => _windows.Skip(before).OfType<T>().ToList());
        }

        public void Dispose()
        {
            // Unsubscribes first, then closes every window the test showed, including ones it
            // already closed.
            Window.Opened -= OnOpened;
            Ui.Run(() => _windows.ForEach(w => w.Close()));
        }
    }
}
