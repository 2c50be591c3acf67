/*
 * Runs the plug-in's command-line commands end to end in a TestHost against the in-process API.
 * Each test types a command, then its answers, with host.Type, passing text the command history
 * should show next. It then checks RdSession, the static CommandContext or the shared job list.
 * Most tests sign in with the command first, and CommandState resets the commands' static options
 * before a test and restores them after it, because that state outlives a test. The private
 * helpers choose a tool, wait for a run's output, write a two-box scene and sample a capture's
 * pixels.
 */
using System.Drawing;
using LormeTor;
using LormeTor.Commands;
using LormeTor.Jobs;
using LormeTor.UI;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;
using MelvoVo.Tests.TestSupport;
using Rhino;
using Xunit;

namespace MelvoVo.Tests.RhinoSide;

/// <summary>
/// The Rhino commands typed at the host's command line. MelvoVo itself (toggling the panel) is covered by
/// <see cref="PluginLoadTests"/>, and MelvoVoInsertLast by the model offer the panel runs it from (ResultTests).
/// </summary>
public class CommandTests
{
    [Fact]
    public async Task SignIn_signs_in_with_the_printed_link_the_panel_shows_Create_with_its_tools_and_a_second_run_says_so()
    {
        using var host = new TestHost();
        var panel = host.OpenPanel();
        // The panel is signed out only after it opens, so the Create tab checked below must react
        // to the command's sign-in while it is open.
        TestHost.SignOut(panel);
        using var catalogue = new CatalogueLoad();

        await host.SignInWithCommandAsync();

        Assert.Contains("MelvoVo: signed in as designer@studio.example, billing to Personal.", host.Rhino.History);
        // The tool list can only appear once the catalogue load has finished, so this wait comes
        // before the tab check.
        catalogue.Wait();
        TestHost.WaitForTools(Ui.Get(() => Ui.Find<Eto.Forms.TabControl>(panel).Pages[0]));
        // A second run on a live session prints the "already signed in" line instead of starting a
        // new sign-in.
        host.Type("MelvoVoSignIn", "MelvoVo: already signed in as designer@studio.example, billing to Personal.");
    }

    [Fact]
    public async Task SignIn_signed_out_prints_the_code_and_link_and_ends_with_the_session_store_refusal()
    {
        // This swaps in the platform token store, which on Linux refuses to save, so the sign-in
        // below is expected to fail at the very end.
        TestSession.SignedOutWithPlatformStore();
        using var host = new TestHost();

        // `from` is the history length when the link appeared, so later searches skip older
        // history that may hold the same failure text.
        var (shown, from) = await host.OpenCommandSignInLinkAsync();

        Assert.Matches(@"your sign-in code is \w{4}-\w{4}\.", shown);
        // On failure, the assertion message is the history since `from`, which shows what the
        // command printed instead.
        Assert.True(host.Rhino.WaitFor("MelvoVo: sign-in failed. This operating system has no secret store the plugin can use, so the session cannot be saved.",
            Ui.Timeout, from), host.Rhino.History.Substring(from));
        Assert.False(RdSession.Instance.IsSignedIn);
    }

    [Fact]
    public async Task Account_lists_the_billing_targets_and_switches_by_a_partial_name()
    {
        using var host = new TestHost();
        await host.SignInWithCommandAsync();
        try
        {
            // The prompt's default in angle brackets is the account now billed.
            var shown = host.Type("MelvoVoAccount", "Account to bill to <Personal>");
            Assert.Contains("billing to Personal.", shown);
            // Targets are indented four spaces, one per line, and only the personal one shows its
            // id.
            Assert.Contains("    Personal (personal)\n    Acme Visuals\n    Studio North\n", shown);

            // "north" matches only Studio North, so it is chosen, and its id is team_studio_north.
            host.Type("north", "MelvoVo: billing to Studio North.");
            Assert.Equal("team_studio_north", RdSession.Instance.SelectedAccountId);

            host.Type("MelvoVoAccount", "Account to bill to <Studio North>");
            host.Type("personal", "MelvoVo: billing to Personal.");
            Assert.Equal("personal", RdSession.Instance.SelectedAccountId);
        }
        finally { RdSession.Instance.SetSelectedAccount("personal"); }
    }

    [Fact]
    public async Task Tool_takes_a_unique_partial_name_lists_an_ambiguous_one_and_refuses_no_match()
    {
        using var state = new CommandState();
        using var host = new TestHost();
        await host.SignInWithCommandAsync();

        host.Type("MelvoVoTool", "Tool id or name");
        host.Type("render", "MelvoVo: the active tool is Render from Viewport (tool_render).");

        host.Type("MelvoVoTool", "Tool id or name <Render from Viewport>");
        // "from" matches two tool names, so the command lists them and keeps the active tool.
        var ambiguous = host.Type("from", "matches 2 tools:");
        Assert.Contains("Render from Viewport", ambiguous);
        Assert.Contains("Concept from Prompt", ambiguous);

        host.Type("MelvoVoTool", "Tool id or name <Render from Viewport>");
        host.Type("lathe", "MelvoVo: no tool matches \"lathe\".");
        // Both the ambiguous and the unmatched answer left the tool chosen by "render".
        Assert.Equal("tool_render", CommandContext.ActiveToolId);
    }

    [Fact]
    public async Task Capture_keeps_its_options_pins_only_the_selected_object_mirrors_it_to_Uploads_and_clears()
    {
        using var state = new CommandState();
        using var host = new TestHost(TwoBoxesObj());
        await host.SignInWithCommandAsync();
        UseTool(host, "render", "Render from Viewport");

        // Each option name typed at the prompt flips its value, as the next two lines show going
        // from No to Yes.
        host.Type("MelvoVoCapture", "Capture the active viewport ( Grid=No SelectedObjectsOnly=No Clear )");
        host.Type("Grid", "( Grid=Yes SelectedObjectsOnly=No Clear )");
        host.Type("SelectedObjectsOnly", "( Grid=Yes SelectedObjectsOnly=Yes Clear )");
        // Enter with SelectedObjectsOnly on and an empty selection is refused, and nothing is
        // pinned.
        host.Type("", "\"Selected objects only\" is on but nothing is selected.");
        Assert.Null(CommandContext.PinnedCapture);

        var doc = RhinoDoc.ActiveDoc;
        doc.Objects.Select(doc.Objects.First().Id, true);
        // The Grid and SelectedObjectsOnly values typed earlier are still set on this second run.
        host.Type("MelvoVoCapture", "Capture the active viewport ( Grid=Yes SelectedObjectsOnly=Yes Clear )");
        host.Type("", "MelvoVo: pinned Perspective at 1344 x 768.");

        var pinned = CommandContext.PinnedCapture;
        using (var image = new Bitmap(new MemoryStream(pinned.Bytes)))
        {
            Assert.True(Shows(image, Color.FromArgb(255, 255, 204)), "the selected box is drawn");
            Assert.False(Shows(image, Color.FromArgb(204, 204, 204)), "the unselected box is left out");
        }
        var uploads = new RdApiClient();
        // Polls until the first entry in the API's uploads listing has the pinned capture's file
        // name.
        Ui.WaitUntil(() => Task.Run(() => uploads.GetUploadsAsync(1, null)).Result.Data.FirstOrDefault()?.Name == pinned.FileName,
            "the capture mirrored to Uploads");

        host.Type("MelvoVoCapture", "Capture the active viewport");
        // Clear is offered in the prompt only while a capture is pinned, since the prompt above no
        // longer lists options.
        host.Type("Clear", "MelvoVo: capture cleared.");
        Assert.Null(CommandContext.PinnedCapture);
    }

    [Fact]
    public async Task Generate_runs_the_image_tool_on_a_viewport_capture_to_an_image_of_the_requested_size()
    {
        using var state = new CommandState();
        using var host = new TestHost();
        await host.SignInWithCommandAsync();
        UseTool(host, "render", "Render from Viewport");
        // A snapshot of the jobs before the run, so the one new job can be picked out below.
        var before = PanelSession.Shared.Jobs.Jobs;

        host.Type("MelvoVoGenerate", "Prompt");
        host.Type("a brick pavilion in a park", "MelvoVo: Render from Viewport is running, billed to Personal.");

        var job = PanelSession.Shared.Jobs.Jobs.Single(j => !before.Contains(j));
        var result = WaitForResult(job);
        // The job's settings record the size asked for, and the download below checks the real
        // image has it too.
        Assert.Contains(new KeyValuePair<string, string>("Output size", "1344 x 768"), job.Settings);
        var bytes = await new RdApiClient().DownloadAsync(result.Output.Url);
        using var image = new Bitmap(new MemoryStream(bytes));
        Assert.Equal(new Size(1344, 768), image.Size);
    }

    [Fact]
    public async Task Generate_refuses_when_the_capture_gives_no_image_for_a_required_input()
    {
        using var state = new CommandState();
        using var host = new TestHost();
        await host.SignInWithCommandAsync();
        UseTool(host, "upscale", "Upscale");
        host.Type("MelvoVoCapture", "Capture the active viewport");
        // CommandState started this option off, so typing it turns it on, and Enter then captures
        // nothing.
        host.Type("SelectedObjectsOnly", "SelectedObjectsOnly=Yes");
        host.Type("", "nothing is selected");
        var before = PanelSession.Shared.Jobs.Jobs.Count;

        // Upscale needs an image, and the capture gives none, so Generate refuses without adding a
        // job.
        host.Type("MelvoVoGenerate", "MelvoVo: Upscale needs Image. Nothing was submitted.");
        Assert.Equal(before, PanelSession.Shared.Jobs.Jobs.Count);
    }

    private static void UseTool(TestHost host, string typed, string name)
    {
        host.Type("MelvoVoTool", "Tool id or name");
        // The expected text stops after the name and a space, so the tool id in parentheses is not
        // checked.
        host.Type(typed, $"MelvoVo: the active tool is {name} ");
    }

    /// <summary>Waits for the run to finish and returns its first output as the Library's "This session" lists it.</summary>
    private static SessionResult WaitForResult(GenerationJob job)
    {
        Ui.WaitUntil(() => job.IsTerminal, "the run to finish");
        // The job's message becomes the assertion text when the run failed.
        Assert.True(job.State == JobState.Succeeded, job.Message);
        Ui.WaitUntil(() => PanelSession.Shared.SessionResults.Any(r => r.Job == job), "the result under This session");
        // Index 0 picks the first output when a run gives several.
        return PanelSession.Shared.SessionResults.First(r => r.Job == job && r.Index == 0);
    }

    /// <summary>Two boxes (given by their corners) far apart.</summary>
    private static string TwoBoxesObj()
    {
        // A new folder for each call, so runs never share or overwrite the file.
        var path = Path.Combine(Path.GetTempPath(), "melvovo-commands-" + Guid.NewGuid().ToString("N"), "boxes.obj");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Object a spans 0 to 10 and object b spans 100 to 110 on each axis, so the two boxes
        // cannot overlap in the view.
        File.WriteAllText(path, "o a\nv 0 0 0\nv 10 10 10\no b\nv 100 0 0\nv 110 10 10\n");
        return path;
    }

    private static bool Shows(Bitmap image, Color color)
    {
        // Checks every third pixel both ways, for example 448 x 256 = 114,688 reads for 1344 x
        // 768. A patch of the colour narrower than 3 px can be missed. ToArgb also compares alpha,
        // and FromArgb with three values gives 255.
        for (var y = 0; y < image.Height; y += 3)
            for (var x = 0; x < image.Width; x += 3)
                if (image.GetPixel(x, y).ToArgb() == color.ToArgb()) return true;
        return false;
    }

    /// <summary>The commands' process-wide state: starts clean (no pinned capture, default capture options,
    /// captures mirrored to Uploads) and is put back as it was.</summary>
    private sealed class CommandState : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so these keep the values from before
        /// the reset below.
        /// </summary>
        private readonly string _tool = CommandContext.ActiveToolId, _prompt = CommandContext.LastPrompt;
        private readonly bool _grid = CommandContext.IncludeGrid, _selected = CommandContext.SelectedObjectsOnly, _mirror = PluginSettings.SaveCapturesToUploads;

        public CommandState()
        {
            CommandContext.ClearCapture();
            CommandContext.IncludeGrid = CommandContext.SelectedObjectsOnly = false;
            PluginSettings.SaveCapturesToUploads = true;
        }

        public void Dispose()
        {
            CommandContext.ActiveToolId = _tool;
            CommandContext.LastPrompt = _prompt;
            CommandContext.IncludeGrid = _grid;
            CommandContext.SelectedObjectsOnly = _selected;
            PluginSettings.SaveCapturesToUploads = _mirror;
            // The pinned capture is always cleared, not restored, because no earlier pin was
            // saved.
            CommandContext.ClearCapture();
        }
    }
}
