/*
 * Runs the plug-in's sign-in and data-fetching paths over real HTTP against the local test server
 * at TestApi.Server.BaseUrl. Device sign-in goes through TestSession, token refresh through
 * IdTokenProvider, and account refresh through an already signed-in RdSession. Tools, kits and
 * tags are fetched through RdApiClient, which relies on the session TestSession sets up. A test
 * that changes the selected account puts "personal" back in a finally block, so the selection does
 * not outlast that test.
 */
using System.Net.Http;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.Core;

/// <summary>The core's API jobs, through RdSession and RdApiClient as the plug-in uses them, against the API stand-in.</summary>
public class ApiTests
{
    /// <summary>
    /// One client is shared by the tests that build DeviceFlow and IdTokenProvider directly instead
    /// of going through a session.
    /// </summary>
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task Device_sign_in_approved_in_the_browser_seeds_accounts_selection_and_the_saved_session()
    {
        // The expected account ids, their order and which teams grant the "rhino" kind all come
        // from the test server's seeded data: index 1 grants the kind and index 2 does not.
        var session = await TestSession.SignInAsync();

        Assert.True(session.IsSignedIn);
        Assert.Equal(new[] { "personal", "team_studio_north", "team_acme_visuals" }, session.Accounts.Select(a => a.Id));
        Assert.Equal("personal", session.SelectedAccountId);
        Assert.True(session.CurrentPermissions.PluginEnabled);
        Assert.True(PluginPermissions.Resolve(session.Accounts[1], "rhino").PluginEnabled);
        Assert.False(PluginPermissions.Resolve(session.Accounts[2], "rhino").PluginEnabled);
        // A new TokenStore over the same host reads the saved session, so sign-in must have
        // written the device id to storage and not only kept it on the session.
        Assert.Equal(session.DeviceId, new TokenStore(new DpapiSecretStore(TestSession.Host)).Load()?.DeviceId);
    }

    [Fact]
    public async Task Expired_id_token_is_refreshed_and_the_rotated_refresh_token_handed_back()
    {
        var flow = new DeviceFlow(Http, TestApi.Server.BaseUrl, "rhino");
        var start = await flow.StartAsync(CancellationToken.None);
        await TestSession.OpenInBrowserAsync(start.VerificationUrl);
        // The flow is run by hand here so the test holds the raw token pair rather than a session
        // that would hide it.
        var tokens = (await flow.PollAsync(start.DeviceCode, start.Interval, 30, CancellationToken.None)).Tokens;
        string rotated = null;
        // An expiry one minute in the past makes GetAsync refresh instead of returning the id
        // token it was given, and the callback captures the new refresh token the server hands
        // back.
        var provider = new IdTokenProvider(Http, TestApi.Server.BaseUrl, tokens.RefreshToken, r => rotated = r,
            tokens.IdToken, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds());

        var fresh = await provider.GetAsync(CancellationToken.None);

        Assert.NotEqual(tokens.IdToken, fresh);
        Assert.NotEqual(tokens.RefreshToken, rotated);
    }

    [Fact]
    public async Task Refreshing_accounts_keeps_the_chosen_team_and_flags_it_blocked_when_it_does_not_grant_rhino()
    {
        var session = await TestSession.SignedInAsync();
        // The team is chosen before the refresh to check that RefreshAccountsAsync keeps the
        // selection even when that team blocks the plug-in.
        session.SetSelectedAccount("team_acme_visuals");
        try
        {
            await session.RefreshAccountsAsync(CancellationToken.None);

            Assert.Equal("designer@studio.example", session.CurrentUser.Email);
            Assert.Equal(3, session.Accounts.Count);
            Assert.Equal("team_acme_visuals", session.SelectedAccountId);
            Assert.True(session.IsPluginBlockedForSelectedTeam);
        }
        finally
        {
            // Runs even when an assertion fails, so the team selection does not leak out of this
            // test.
            session.SetSelectedAccount("personal");
        }
    }

    [Fact]
    public async Task Tools_come_over_every_page_with_kits_and_tags()
    {
        await TestSession.SignedInAsync();
        var client = new RdApiClient();

        // With a page size of 4, six distinct ids can only arrive if the client went past the
        // first page and joined the pages together.
        var tools = await client.GetAllToolsAsync(pageSize: 4);
        var kit = (await client.GetKitsAsync()).Single(k => k.Id == "kit_architecture");
        var tags = ToolTagTypes.GroupByType(await client.GetToolTagsAsync());

        Assert.Equal(6, tools.Select(t => t.Id).Distinct().Count());
        Assert.Equal(new[] { "All", "Render", "Refine" }, kit.Tabs);
        Assert.Equal(new[] { "tool_material", "tool_upscale" }, kit.ToolsForTab("Refine").Select(t => t.Tool.Id));
        // Keys are sorted before comparing, so only the set of tag types is checked and not the
        // order GroupByType produces.
        Assert.Equal(new[] { ToolTagTypes.Media, ToolTagTypes.ModelFamily }, tags.Keys.OrderBy(k => k));
    }
}
