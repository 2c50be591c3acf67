/*
 * Drives the panel's sign-in, account restore, billing-account switching, sign-out and Account tab
 * checkboxes end to end through its Eto controls. Each test starts its own TestHost and finds
 * controls by tab title, tooltip or text. Reads and writes go through Ui.Get and Ui.Run. Effects
 * that land later are awaited with Ui.WaitUntil or Ui.WaitForText rather than asserted at once.
 * Tests that move billing to a team end in BackToPersonal, so the shared RdSession is left billing
 * the personal account. The settings checks read panel-settings.json under the roaming application
 * data folder directly.
 */
using System.Text.Json;
using Eto.Forms;
using LormeTor.UI;
using MelvoVo.PluginCore.Auth;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.Panel;

/// <summary>Load and restore, the Account tab and the status strip, as a person uses them in the panel.</summary>
public class AccountTests
{
    /// <summary>
    /// The status strip's tooltip. Every test here finds the strip's DropDown by this text, which
    /// tells it apart from the panel's other drop-downs.
    /// </summary>
    private const string StripTip = "Renders are billed to this account.";

    [Fact]
    public async Task Signing_in_from_the_Library_loads_the_tools_for_Create_and_the_Library_filters()
    {
        using var host = new TestHost();
        var panel = host.OpenPanel();
        // Starts signed out, so the Library tab shows the sign-in view the test signs in from.
        TestHost.SignOut(panel);
        // Set up before the sign-in and waited on afterwards, so the wait covers the catalogue
        // load that follows signing in.
        using var catalogue = new CatalogueLoad();
        var library = Page(panel, "Library");
        // Brings the Library forward, so the sign-in is made from its view rather than from
        // Create's.
        Ui.Run(() => Ui.Find<TabControl>(panel).SelectedPage = library);

        await TestHost.SignInFromAsync(library);

        catalogue.Wait();
        var create = Page(panel, "Create");
        TestHost.WaitForTools(create);
        // An enabled Generate button on Create shows that the tools reached Create as well as the
        // Library.
        Assert.True(Ui.Get(() => Ui.Button(create, "Generate").Enabled));
        // The expander is opened before the Tool filter is looked for. The filter's items are then
        // polled rather than checked once, because they may fill in later.
        Ui.Run(() => Ui.Find<Expander>(library).Expanded = true);
        var tools = Ui.Find<DropDown>(library, d => d.ToolTip == "Narrow to one tool.");
        Ui.WaitUntil(() => tools.Items.Any(i => i.Text == "Render from Viewport"), "the tools in the Library's Tool filter");
    }

    [Fact]
    public async Task Create_a_free_account_signs_the_new_user_in_with_the_tools()
    {
        using var host = new TestHost();
        var panel = host.OpenPanel();
        TestHost.SignOut(panel);
        var email = "new-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@studio.example";
        try
        {
            var create = Page(panel, "Create");
            // Signs up from the Create tab's sign-in view, using its "Create a free account"
            // choice with the new address.
            await TestHost.SignInFromAsync(create, "Create a free account", email);

            // The Account tab naming this new address shows that the new user is the one signed
            // in.
            Ui.WaitForText(Page(panel, "Account"), email);
            TestHost.WaitForTools(create);
        }
        finally { TestHost.SignOut(panel); }
    }

    [Fact]
    public async Task A_new_panel_restores_the_signed_in_account_and_states_it_in_the_command_line()
    {
        using var host = new TestHost();
        // The first panel is already signed in. Billing is moved to Studio North through its strip
        // before a second panel is built.
        var first = await host.ReadyPanelAsync();
        MelvoVoPanel panel = null;
        try
        {
            Pick(Ui.Find<DropDown>(first, d => d.ToolTip == StripTip), "Studio North");
            // What Rhino does when it (re)creates the docked panel; it disposes the one it replaces.
            panel = Ui.Get(() => new MelvoVoPanel());

            // The second panel's restore is checked through Rhino's command history. Passing the
            // history as the message shows what was written if the wait times out.
            Assert.True(host.Rhino.WaitFor("MelvoVo: signed in, billing to Studio North.", Ui.Timeout), host.Rhino.History);
            var strip = Ui.Find<DropDown>(panel, d => d.ToolTip == StripTip);
            // The restored strip has to be both enabled and showing the team before the check
            // passes.
            Ui.WaitUntil(() => strip.Enabled && Shown(strip) == "Studio North", "the strip to show Studio North");
            Ui.WaitForText(Page(panel, "Create"), "Generate");
        }
        finally
        {
            // The second panel is disposed on the UI thread. Billing is then reset through the
            // first panel, which BackToPersonal is given.
            if (panel != null) Ui.Run(panel.Dispose);
            BackToPersonal(first);
        }
    }

    [Fact]
    public async Task The_account_picker_and_the_status_strip_switch_billing_and_each_shows_the_others_choice()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        try
        {
            // The Account tab's account picker labels accounts as "Name (kind)", while the strip
            // shows only the name.
            var picker = Ui.Find<DropDown>(Page(panel, "Account"));
            var strip = Ui.Find<DropDown>(panel, d => d.ToolTip == StripTip);
            Ui.WaitUntil(() => Shown(picker) == "Personal (personal)" && Shown(strip) == "Personal", "personal in both pickers");
            // Personal billing offers the token purchase link. The team checks below show that the
            // link is withdrawn.
            Assert.Contains("Get more tokens...", Ui.Text(Page(panel, "Account")));

            Pick(picker, "Studio North (team)");
            Ui.WaitUntil(() => Shown(strip) == "Studio North", "the strip to follow the Account tab");
            // Both pickers write to RdSession.Instance. Studio North's id there is
            // team_studio_north.
            Assert.Equal("team_studio_north", RdSession.Instance.SelectedAccountId);
            var account = Ui.Text(Page(panel, "Account"));
            Assert.Contains("Team token budgets are set by your account admin.", account);
            Assert.DoesNotContain("Get more tokens...", account);

            Pick(strip, "Personal");
            Ui.WaitUntil(() => Shown(picker) == "Personal (personal)", "the Account tab to follow the strip");
            Assert.Equal("personal", RdSession.Instance.SelectedAccountId);
            // The choice is also written to disk: after picking from the strip, the settings
            // file's SelectedAccountId reads personal.
            Assert.Equal("personal", Settings().GetProperty("SelectedAccountId").GetString());
        }
        finally { BackToPersonal(panel); }
    }

    [Fact]
    public async Task A_team_without_the_plugin_blocks_Create_until_billing_goes_back_to_personal()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        try
        {
            var strip = Ui.Find<DropDown>(panel, d => d.ToolTip == StripTip);
            // Acme Visuals is a team without plugin access, so picking it should block Create.
            Pick(strip, "Acme Visuals");

            var create = Page(panel, "Create");
            Ui.WaitForText(create, "Plugin access not granted");
            Assert.DoesNotContain("Generate", Ui.Text(create));
            // For a blocked team, the strip adds " (no access)" after the team's name.
            Ui.WaitUntil(() => Shown(strip) == "Acme Visuals (no access)", "the strip to say the team has no access");
            Assert.Contains("This team has not granted the Rhino plugin.", Ui.Text(Page(panel, "Account")));
            Assert.Contains("Library and Uploads stay open.", Ui.Text(create));

            // Retry while the account service is down says so in the command line, and Create stays blocked.
            TestApi.Server.Network = path => path.EndsWith("/plugin/me") ? Task.FromException(new Exception("The account service is down.")) : Task.CompletedTask;
            // Records the history length before Retry, so WaitFor only matches text written after
            // the click.
            var from = host.Rhino.History.Length;
            Ui.Click(create, "Retry");
            Assert.True(host.Rhino.WaitFor("The account service is down.", Ui.Timeout, from), host.Rhino.History);
            // Cleared right after Retry, so only that call sees the failure. It is cleared again
            // in finally in case an assertion fails first.
            TestApi.Server.Network = null;
            Assert.Contains("Plugin access not granted", Ui.Text(create));

            // The blocked view's own button moves billing back to personal. That unblocks Create
            // and updates the strip and the Account tab.
            Ui.Click(create, "Bill to my account");
            Ui.WaitForText(create, "Generate");
            Assert.Equal("personal", RdSession.Instance.SelectedAccountId);
            Ui.WaitUntil(() => Shown(strip) == "Personal", "the strip to show personal");
            Assert.DoesNotContain("has not granted", Ui.Text(Page(panel, "Account")));
        }
        finally
        {
            TestApi.Server.Network = null;
            BackToPersonal(panel);
        }
    }

    [Fact]
    public async Task Signing_out_puts_the_sign_in_view_on_every_tab_and_the_strip_says_not_signed_in()
    {
        using var host = new TestHost();
        var panel = await host.ReadyPanelAsync();
        var account = Page(panel, "Account");
        Ui.WaitForText(account, "designer@studio.example");
        // Signs out from the Account tab once it shows the signed-in address.
        Ui.Click(account, "Sign out");

        // The session reports signed out at once. The views on each tab are awaited page by page
        // below.
        Assert.False(RdSession.Instance.IsSignedIn);
        var tabs = Ui.Find<TabControl>(panel);
        foreach (var page in Ui.Get(() => tabs.Pages.ToList()))
        {
            // Each page is brought forward before its text is read, because the sign-in view is
            // checked on every tab in turn.
            Ui.Run(() => tabs.SelectedPage = page);
            Ui.WaitForText(page, "Create a free account");
            // Passing page.Text as the message names the tab whose Sign in button was disabled.
            Assert.True(Ui.Button(page, "Sign in").Enabled, page.Text);
        }
        var strip = Ui.Find<DropDown>(panel, d => d.ToolTip == StripTip);
        // The strip must also be disabled: no account can be picked while signed out.
        Ui.WaitUntil(() => Shown(strip) == "Not signed in" && !strip.Enabled, "the strip to say not signed in");
    }

    [Fact]
    public async Task Each_setting_on_the_Account_tab_is_written_to_the_settings_file()
    {
        using var host = new TestHost();
        var account = Page(await host.ReadyPanelAsync(), "Account");
        // Pairs each checkbox's text with the key it writes in panel-settings.json.
        var settings = new[]
        {
            ("Save captures to Uploads", "SaveCapturesToUploads"),
            ("Notify in the command line when a render finishes", "NotifyWhenFinished"),
            ("Ask to insert 3D models when they finish", "OfferInsertWhenModelReady"),
        };
        foreach (var (text, key) in settings)
        {
            var box = Ui.Find<CheckBox>(account, c => c.Text == text);
            // Checked is a nullable bool, so comparing it with true counts null as unchecked.
            var was = Ui.Get(() => box.Checked == true);
            try
            {
                // The file is read straight after the flip with no wait, so the write has to be
                // done by the time the setter returns.
                Ui.Run(() => box.Checked = !was);
                Assert.Equal(!was, Settings().GetProperty(key).GetBoolean());
            }
            finally { Ui.Run(() => box.Checked = was); }
            // After the box is restored, the file must hold the original value again. The test
            // leaves the settings as it found them.
            Assert.Equal(was, Settings().GetProperty(key).GetBoolean());
        }
    }

    // The links (Manage connected devices, Privacy policy, Terms of service, Get more tokens...) hand the
    // URL to the system's browser through Process.Start; on this system that fails quietly and leaves
    // nothing a test can see without a hook, so they have no test here.

    private static TabPage Page(MelvoVoPanel panel, string title) =>
        Ui.Get(() => Ui.Find<TabControl>(panel).Pages.First(p => p.Text == title));

    /// <summary>
    /// Returns the text of the selected ListItem, or null when nothing is selected or the selected
    /// value is not a ListItem.
    /// </summary>
    private static string Shown(DropDown list) => Ui.Get(() => (list.SelectedValue as ListItem)?.Text);

    /// <summary>Picks the item a person reads as <paramref name="text"/>.</summary>
    private static void Pick(DropDown list, string text) => Ui.Run(() =>
    {
        // A disabled list throws instead of being changed, because a person could not pick from it
        // either.
        if (!list.Enabled) throw new InvalidOperationException("The list is disabled.");
        // FindIndex returns -1 when no item has that text. That case throws instead of reaching
        // SelectedIndex.
        var index = list.Items.ToList().FindIndex(item => item.Text == text);
        list.SelectedIndex = index >= 0 ? index : throw new InvalidOperationException($"No \"{text}\" in the list.");
    });

    private static JsonElement Settings()
    {
        // The same file the panel writes its settings to, under the roaming application data
        // folder's LormeTor folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LormeTor", "panel-settings.json");
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        // Clone keeps the root usable after the using declaration disposes the JsonDocument at the
        // end of the method.
        return json.RootElement.Clone();
    }

    /// <summary>Bills the personal account again with the status strip, as the other tests expect to find it.</summary>
    private static void BackToPersonal(MelvoVoPanel panel)
    {
        var strip = Ui.Find<DropDown>(panel, d => d.ToolTip == StripTip);
        // Picks Personal only when the strip shows something else. It then waits until the session
        // and the strip agree, so it also works when billing is already personal.
        if (Shown(strip) != "Personal") Pick(strip, "Personal");
        Ui.WaitUntil(() => RdSession.Instance.SelectedAccountId == "personal" && Shown(strip) == "Personal", "billing to personal");
    }
}
