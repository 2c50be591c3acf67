/*
 * UI tests that drive the panel's Create tab hosted by TestHost, checking the cost preview, the
 * out-of-tokens wall, Generate and the job strip's rows for done, failed and running runs. They
 * set account balances directly on TestApi.Server and then act only through the panel's controls.
 * Each test opens the tab with OpenToolAsync, which signs in, clears the job strip and picks a
 * tool, so later `Jobs.Single()` calls see only the test's own run. Every control read or write
 * goes through Ui.Run or Ui.Get so it happens on the UI thread. Tests that change shared state
 * restore it in a finally block so the next test starts clean: balances, the billed account, the
 * file dialog's answer, and the strip.
 */
using Eto.Forms;
using LormeTor.UI;
using LormeTor.UI.Controls;
using MelvoVo.PluginCore.Auth;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.Panel;

/// <summary>Create tab, part 2: the cost preview, the token wall, Generate and the job strip, against the API stand-in.</summary>
public class CreateRunTests
{
    /// <summary>
    /// Used both as the tool to pick and by Picker to find the tool picker, as the one dropdown
    /// that lists this item.
    /// </summary>
    private const string Concept = "Concept from Prompt";

    [Fact]
    public async Task The_cost_preview_follows_the_form_and_the_token_wall_stops_a_run_once_the_billed_account_runs_out()
    {
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Concept, "Avoid");
        // Read after OpenToolAsync has signed in; it is the key under which TestApi.Server keeps
        // each account's balance.
        var uid = RdSession.Instance.CurrentUser.Uid;
        try
        {
            // Typing a prompt is enough to make the preview appear; a Concept run costs 5 tokens.
            Ui.Run(() => PromptBox(create).Text = "a brass desk lamp");
            Ui.WaitForText(create, "Estimated cost: 5 tokens");
            Assert.True(Ui.Get(() => Ui.Button(create, "Generate").Enabled));

            // The prompt edit right after this gives the form a change, so the preview is
            // estimated again against the zero balance.
            TestApi.Server.SetBalance(uid, "personal", 0);
            Ui.Run(() => PromptBox(create).Text = "a brass desk lamp, tall");
            Ui.WaitForText(create, "You are out of tokens");
            var text = Ui.Text(create);
            Assert.Contains("Get more tokens", text);
            // The exact top-up wording is checked, including its thousands separator.
            Assert.Contains("One-time top-up: 1,000 tokens (does not roll over)", text);
            Assert.False(Ui.Get(() => Ui.Button(create, "Generate").Enabled));

            // Billing a team that is out too: the wall says who to ask instead, with nothing to buy.
            TestApi.Server.SetBalance(uid, "team_studio_north", 0);
            // The panel's own Account tab is used to switch accounts, so the wall must react to a
            // change made outside Create.
            BillTo(host, "team_studio_north");
            Ui.WaitForText(create, "Your team's monthly token budget is used up. Contact your account admin to request more.");
            Assert.DoesNotContain("Get more tokens", Ui.Text(create));
            Assert.False(Ui.Get(() => Ui.Button(create, "Generate").Enabled));

            // Back on a personal account with tokens (a new day, a top-up), the wall lifts.
            TestApi.Server.SetBalance(uid, "personal", 1000);
            BillTo(host, "personal");
            // There is no positive text to wait for once the wall lifts, so the wait is on the
            // budget sentence going away.
            Ui.WaitUntil(() => !Ui.Text(create).Contains("token budget"), "the token wall to lift");
            Assert.True(Ui.Get(() => Ui.Button(create, "Generate").Enabled));
        }
        finally
        {
            // Billing goes back to personal before the balances are reset, so the next test bills
            // the personal account with 1000 tokens. The team account goes back to 500.
            BillTo(host, "personal");
            TestApi.Server.SetBalance(uid, "personal", 1000);
            TestApi.Server.SetBalance(uid, "team_studio_north", 500);
        }
    }

    [Fact]
    public async Task A_run_the_balance_no_longer_covers_fails_in_the_strip_and_raises_the_token_wall()
    {
        using var host = new TestHost();
        // Exactly the cost of one Concept run: the first run spends 5 of the 5 tokens and leaves
        // 0. The second run then fails with "needs 5 tokens and 0 are left".
        var create = await OpenToolAsync(host, Concept, "Avoid", tokens: 5);
        var uid = RdSession.Instance.CurrentUser.Uid;
        try
        {
            Ui.Run(() => PromptBox(create).Text = "a folding chair");
            Ui.WaitForText(create, "Estimated cost: 5 tokens");
            Ui.Click(create, "Generate");
            // A strip row reads "<tool>: <state>". When the run is done, the tokens charged
            // follow, as here.
            Ui.WaitForText(create, Concept + ": done, 5 tokens");

            // The preview said the run could go; the first run spent the last tokens.
            Ui.Click(create, "Generate");
            // The refusal shows in the strip row, after the tool name, in place of a state.
            Ui.WaitForText(create, Concept + ": This run needs 5 tokens and 0 are left today.");
            Assert.Contains("You are out of tokens", Ui.Text(create));
            Assert.Contains("Get more tokens", Ui.Text(create));
            Assert.False(Ui.Get(() => Ui.Button(create, "Generate").Enabled));
        }
        finally
        {
            // The failed row is cleared before the balance goes back, so no failed job is left for
            // later tests.
            TestHost.ClearJobStrip(create);
            TestApi.Server.SetBalance(uid, "personal", 1000);
        }
    }

    [Fact]
    public async Task Generate_shows_the_run_in_the_job_strip_until_it_is_done_with_its_result_and_Dismiss_removes_it()
    {
        using var host = new TestHost();
        // The viewport render costs 10 tokens, and its form shows a field starting "Creativity".
        var create = await OpenToolAsync(host, "Render from Viewport", "Creativity");
        Window opened = null;
        // Window.Opened is static, so the handler sees every window shown. It is removed in
        // finally so it does not outlive this test.
        EventHandler<EventArgs> onOpened = (w, _) => opened = (Window)w;
        Window.Opened += onOpened;
        try
        {
            Ui.WaitForText(create, "Estimated cost: 10 tokens");
            Ui.Click(create, "Generate");
            Ui.WaitForText(create, "Render from Viewport: running");
            Assert.Contains("Stop watching", Ui.Text(create));

            Ui.WaitForText(create, "Render from Viewport: done, 10 tokens");
            // OpenToolAsync cleared the strip, so this run is its only job.
            var job = PanelSession.Shared.Jobs.Jobs.Single();
            Assert.Single(PanelSession.Shared.SessionResults, r => r.Job == job);
            // The row shows what went in: the viewport capture the tool took.
            Assert.NotNull(job.InputPreview);
            // The strip row's thumbnail is the ImageSlot without a view button that holds the
            // job's input preview.
            Assert.Single(Ui.All<ImageSlot>(create, s => !s.ShowView && s.Image == job.InputPreview));

            Ui.Click(create, "View");
            Ui.WaitUntil(() => opened is { Visible: true }, "the result window");
            Assert.Equal("Render from Viewport result", opened.Title);
            Assert.Contains("Tokens charged", Ui.Text(opened));
            // The result window is closed on the UI thread before Dismiss is clicked on the tab.
            Ui.Run(opened.Close);

            Ui.Click(create, "Dismiss");
            // Dismiss is confirmed by the row's text leaving the strip, then by the job list being
            // empty.
            Ui.WaitUntil(() => !Ui.Text(create).Contains("Render from Viewport: done"), "the job to leave the strip");
            Assert.Empty(PanelSession.Shared.Jobs.Jobs);
        }
        finally
        {
            Window.Opened -= onOpened;
            if (opened != null) Ui.Run(opened.Close);
            TestHost.ClearJobStrip(create);
        }
    }

    [Fact]
    public async Task A_failed_run_offers_Retry_which_submits_it_again_and_Copy_details_which_copies_what_went_wrong()
    {
        // A unique temp path with a .png name but text content. The server turns it down as not an
        // image.
        var broken = Path.Combine(Path.GetTempPath(), "melvovo-broken-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllText(broken, "this is not a picture");
        using var host = new TestHost();
        var create = await OpenToolAsync(host, "Upscale", "Factor");
        // Any file dialog the panel opens answers with this path until the finally resets it.
        FileDialog.Answer = _ => broken;
        try
        {
            Ui.Click(create, "File...");
            // The slot's caption is the picked file's name, which is how the test knows the file
            // is in.
            Ui.WaitUntil(() => Ui.All<ImageSlot>(create, s => s.Caption == Path.GetFileName(broken)).Count == 1, "the file in the image slot");
            Ui.Click(create, "Generate");
            const string failed = "Upscale: An image input is not an image. No tokens were charged.";
            Ui.WaitForText(create, failed);
            var first = PanelSession.Shared.Jobs.Jobs.Single();

            Ui.Click(create, "Copy details");
            // The clipboard is read on the UI thread, right after Copy details.
            var details = Ui.Get(() => Clipboard.Instance.Text);
            Assert.Contains("tool: Upscale (tool_upscale)", details);
            Assert.Contains("request_id: " + first.RequestId, details);
            Assert.Contains("code: GENERATION_FAILED", details);
            // The details list each request field with its type. The image goes as a multipart
            // file, index 0 of the one file sent.
            Assert.Contains("image = { kind: string(9) \"MULTIPART\", file_index: Int32 0 }", details);
            Assert.Contains("files: 1", details);

            // Retry sends the same request as a new run, which fails again as that request does.
            Ui.Click(create, "Retry");
            // Waits until the strip again holds a single job that is a new object, not the failed
            // first one.
            Ui.WaitUntil(() => PanelSession.Shared.Jobs.Jobs.SingleOrDefault() is { } job && job != first, "the retried job");
            Ui.WaitForText(create, failed);
            var second = PanelSession.Shared.Jobs.Jobs.Single();
            // A retry is a new run, so its request id differs from the first one's.
            Assert.NotEqual(first.RequestId, second.RequestId);
            Ui.Click(create, "Copy details");
            Assert.Contains("request_id: " + second.RequestId, Ui.Get(() => Clipboard.Instance.Text));
        }
        finally
        {
            FileDialog.Answer = null;
            TestHost.ClearJobStrip(create);
            // The temp file is removed after the strip is cleared.
            File.Delete(broken);
        }
    }

    [Fact]
    public async Task Stop_watching_takes_a_running_job_off_the_strip_and_the_panel_never_collects_it()
    {
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Concept, "Avoid");
        Ui.Run(() => PromptBox(create).Text = "a paper lantern");
        // The count before the run, so the check after the wait shows that nothing was added.
        var results = PanelSession.Shared.SessionResults.Count;

        Ui.Click(create, "Generate");
        Ui.WaitForText(create, Concept + ": running");
        var job = PanelSession.Shared.Jobs.Jobs.Single();
        // Clicked while the row still says running.
        Ui.Click(create, "Stop watching");
        Ui.WaitUntil(() => !Ui.Text(create).Contains(Concept + ": running"), "the job to leave the strip");

        // Long past the time the run takes: still nothing collected, nothing back on the strip.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.Empty(PanelSession.Shared.Jobs.Jobs);
        Assert.DoesNotContain(Concept + ":", Ui.Text(create));
        Assert.Equal(results, PanelSession.Shared.SessionResults.Count);
        // Stop watching cancels the job's token; the panel then never fetches the result.
        Assert.True(job.Token.IsCancellationRequested);
    }

    [Fact]
    public async Task Reuse_inputs_puts_a_finished_runs_form_back_on_the_same_tool_and_from_another_tool()
    {
        using var host = new TestHost();
        var create = await OpenToolAsync(host, Concept, "Avoid");
        ResultWindow window = null;
        // Only ResultWindows replace the captured window. Other windows that open leave it as it
        // was.
        EventHandler<EventArgs> onOpened = (w, _) => window = w as ResultWindow ?? window;
        Window.Opened += onOpened;
        try
        {
            Ui.Run(() => PromptBox(create).Text = "a red bicycle");
            Ui.Click(create, "Generate");
            Ui.WaitForText(create, Concept + ": done");

            // Clears the captured window first so the wait sees the window this View opens, not an
            // earlier one. It then checks that Reuse inputs closes it.
            void ReuseFromResultWindow()
            {
                window = null;
                Ui.Click(create, "View");
                Ui.WaitUntil(() => window is { Visible: true }, "the result window");
                Ui.Click(window, "Reuse inputs");
                Assert.False(Ui.Get(() => window.Visible));
            }

            // A different prompt is typed first so that the reused prompt is a visible change.
            Ui.Run(() => PromptBox(create).Text = "a blue scooter");
            ReuseFromResultWindow();
            Ui.WaitUntil(() => PromptBox(create).Text == "a red bicycle", "the run's prompt back in the form");

            // From another tool, the run's tool is picked again and its form filled in.
            PickTool(create, "Upscale", "Factor");
            ReuseFromResultWindow();
            // Checks that a TextArea exists before PromptBox looks for it, since Upscale's form is
            // being replaced.
            Ui.WaitUntil(() => Picker(create)!.SelectedKey == "tool_concept" && Ui.All<TextArea>(create).Count > 0
                               && PromptBox(create).Text == "a red bicycle", "the run's tool and prompt back in the form");
        }
        finally
        {
            Window.Opened -= onOpened;
            // Closes the last result window if one was captured, even when the test failed before
            // closing it.
            if (window != null) Ui.Run(window.Close);
            TestHost.ClearJobStrip(create);
        }
    }

    // ---- acting on the Create tab

    /// <summary>Signed in with <paramref name="tokens"/> to spend, the panel open on Create with an empty job strip,
    /// and <paramref name="tool"/> picked in the tool picker (its form shows <paramref name="fieldLabel"/>).</summary>
    private static async Task<Control> OpenToolAsync(TestHost host, string tool, string fieldLabel, long tokens = 1000)
    {
        // ReadyPanelAsync signs in with the given balance; tab 0 is Create.
        var tabs = Ui.Find<TabControl>(await host.ReadyPanelAsync(tokens));
        Ui.Run(() => tabs.SelectedIndex = 0);
        var create = Ui.Get(() => tabs.Pages[0]);
        // Picking waits for the picker to be enabled, so the selection is not made before the
        // tools are loaded.
        Ui.WaitUntil(() => Picker(create) is { Enabled: true }, "the tool picker");
        TestHost.ClearJobStrip(create);
        PickTool(create, tool, fieldLabel);
        return create;
    }

    private static void PickTool(Control create, string tool, string fieldLabel)
    {
        Ui.Run(() =>
        {
            var picker = Picker(create)!;
            // The key is looked up by the item's text. First throws if the tool is not listed.
            picker.SelectedKey = picker.Items.First(i => i.Text == tool).Key;
        });
        // The picked tool's form counts as shown once a label starting with fieldLabel appears.
        Ui.WaitUntil(() => Ui.All<Label>(create, l => l.Text.StartsWith(fieldLabel)).Count > 0, $"the {tool} form");
    }

    /// <summary>Picks the billing account on the Account tab, as a person does, and goes back to Create.</summary>
    private static void BillTo(TestHost host, string accountId)
    {
        var tabs = Ui.Find<TabControl>(host.OpenPanel());
        // Tab 3 is the Account tab.
        Ui.Run(() => tabs.SelectedIndex = 3);
        // The account dropdown is found as the one that lists accountId among its keys.
        Ui.Run(() => Ui.Find<DropDown>(tabs.Pages[3], d => d.Items.Any(i => i.Key == accountId)).SelectedKey = accountId);
        // Waits for the session to record the new account before returning to Create, so callers
        // can assert straight away.
        Ui.WaitUntil(() => RdSession.Instance.SelectedAccountId == accountId, "billing to " + accountId);
        Ui.Run(() => tabs.SelectedIndex = 0);
    }

    /// <summary>
    /// Null until the picker has been built with the tools; the callers wait on it or use `!`.
    /// </summary>
    private static DropDown? Picker(Control create) =>
        Ui.All<DropDown>(create, d => d.Items.Any(i => i.Text == Concept)).FirstOrDefault();

    /// <summary>
    /// The Create tab's prompt is found as the tab's TextArea.
    /// </summary>
    private static TextArea PromptBox(Control create) => Ui.Find<TextArea>(create);
}
