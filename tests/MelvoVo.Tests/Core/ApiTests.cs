using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;
using MelvoVo.PluginCore.TokenWall;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.Core;

/// <summary>The core's API jobs, through RdSession and RdApiClient as the plug-in uses them, against the API stand-in.</summary>
public class ApiTests
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task Device_sign_in_approved_in_the_browser_seeds_accounts_selection_and_the_saved_session()
    {
        var session = await TestSession.SignInAsync();

        Assert.True(session.IsSignedIn);
        Assert.Equal(new[] { "personal", "team_studio_north", "team_acme_visuals" }, session.Accounts.Select(a => a.Id));
        Assert.Equal("personal", session.SelectedAccountId);
        Assert.True(session.CurrentPermissions.PluginEnabled);
        Assert.True(PluginPermissions.Resolve(session.Accounts[1], "rhino").PluginEnabled);
        Assert.False(PluginPermissions.Resolve(session.Accounts[2], "rhino").PluginEnabled);
        Assert.Equal(session.DeviceId, new TokenStore(new DpapiSecretStore(TestSession.Host)).Load()?.DeviceId);
    }

    [Fact]
    public async Task Expired_id_token_is_refreshed_and_the_rotated_out_refresh_token_is_refused()
    {
        var flow = new DeviceFlow(Http, TestApi.Server.BaseUrl, "rhino");
        var start = await flow.StartAsync(CancellationToken.None);
        await TestSession.OpenInBrowserAsync(start.VerificationUrl);
        var tokens = (await flow.PollAsync(start.DeviceCode, start.Interval, 30, CancellationToken.None)).Tokens;
        string rotated = null;
        var provider = new IdTokenProvider(Http, TestApi.Server.BaseUrl, tokens.RefreshToken, r => rotated = r,
            tokens.IdToken, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds());

        var fresh = await provider.GetAsync(CancellationToken.None);

        Assert.NotEqual(tokens.IdToken, fresh);
        Assert.NotEqual(tokens.RefreshToken, rotated);
        var stale = new IdTokenProvider(Http, TestApi.Server.BaseUrl, tokens.RefreshToken);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => stale.GetAsync(CancellationToken.None));
        Assert.Contains("HTTP 401", refused.Message);
    }

    [Fact]
    public async Task Refreshing_accounts_keeps_the_chosen_team_and_flags_it_blocked_when_it_does_not_grant_rhino()
    {
        var session = await TestSession.SignedInAsync();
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
            session.SetSelectedAccount("personal");
        }
    }

    [Fact]
    public async Task Tools_come_over_every_page_with_kits_and_tags()
    {
        await TestSession.SignedInAsync();
        var client = new RdApiClient();

        var tools = await client.GetAllToolsAsync(pageSize: 4);
        var kit = (await client.GetKitsAsync()).Single(k => k.Id == "kit_architecture");
        var tags = ToolTagTypes.GroupByType(await client.GetToolTagsAsync());

        Assert.Equal(6, tools.Select(t => t.Id).Distinct().Count());
        Assert.Equal(new[] { "All", "Render", "Refine" }, kit.Tabs);
        Assert.Equal(new[] { "tool_material", "tool_upscale" }, kit.ToolsForTab("Refine").Select(t => t.Tool.Id));
        Assert.Equal(new[] { ToolTagTypes.Media, ToolTagTypes.ModelFamily }, tags.Keys.OrderBy(k => k));
    }

    [Fact]
    public async Task Out_of_tokens_preview_cannot_run_and_generate_is_refused_with_the_code_the_token_wall_reads()
    {
        var session = await TestSession.SignedInAsync();
        var client = new RdApiClient();
        var tool = await client.GetToolAsync("tool_concept");
        var inputs = new Dictionary<string, object?> { ["prompt"] = "a chair" };
        try
        {
            TestApi.Server.SetBalance(session.CurrentUser.Uid, "personal", 10);
            var affordable = await client.PreviewCostAsync(tool.Id, tool.ToolFieldsHash, inputs, 2);
            TestApi.Server.SetBalance(session.CurrentUser.Uid, "personal", 4);
            var blocked = await client.PreviewCostAsync(tool.Id, tool.ToolFieldsHash, inputs, 1);
            var refused = await Assert.ThrowsAsync<ApiException>(() =>
                client.GenerateAsync(tool.Id, tool.ToolFieldsHash, inputs, 1, null, Guid.NewGuid().ToString("N")));

            Assert.True(affordable.CanRun);
            Assert.Equal(10, affordable.TotalTokens);
            Assert.False(blocked.CanRun);
            Assert.Equal("INSUFFICIENT_BALANCE", blocked.BlockingReason.Code);
            Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);
            var wall = TokenWallCtaResolver.Resolve(new TokenWallInput { EmailVerified = true, AccountKind = "PERSONAL", BlockCode = refused.Code });
            Assert.Equal("get_tokens", wall?.Variant);
        }
        finally
        {
            TestApi.Server.SetBalance(session.CurrentUser.Uid, "personal", 100);
        }
    }

    [Fact]
    public async Task Generate_returns_the_input_image_at_the_requested_size_once_and_for_one_idempotency_key()
    {
        var session = await TestSession.SignedInAsync();
        var client = new RdApiClient();
        var tool = await client.GetToolAsync("tool_render");
        var inputs = new Dictionary<string, object?>
        {
            ["image"] = InputRef.Multipart(0),
            ["prompt"] = "a pavilion",
            ["size"] = new Dictionary<string, object?> { ["width"] = 1344, ["height"] = 768 },
        };
        var files = new[] { new GenerateFile(Png(320, 200, Color.Red), "image/png", "capture.png") };
        var key = Guid.NewGuid().ToString("N");

        var accepted = await client.GenerateAsync(tool.Id, tool.ToolFieldsHash, inputs, 1, files, key);
        var again = await client.GenerateAsync(tool.Id, tool.ToolFieldsHash, inputs, 1, files, key);
        var status = await FinishedAsync(client, accepted.RequestId, session.SelectedAccountId);
        using var output = new Bitmap(new MemoryStream(await client.DownloadAsync(status.Outputs[0].Url)));

        Assert.Equal(accepted.RequestId, again.RequestId);
        Assert.True(status.IsSucceeded);
        Assert.Equal(10, status.TokensCharged);
        Assert.Equal(new Size(1344, 768), output.Size);
        Assert.Equal(Color.Red.ToArgb(), output.GetPixel(672, 384).ToArgb());
    }

    [Fact]
    public async Task Generate_with_a_stale_fields_hash_is_refused_as_schema_stale()
    {
        await TestSession.SignedInAsync();

        var refused = await Assert.ThrowsAsync<ApiException>(() => new RdApiClient().GenerateAsync("tool_concept", "stale-hash",
            new Dictionary<string, object?> { ["prompt"] = "a lamp" }, 1, null, Guid.NewGuid().ToString("N")));

        Assert.True(refused.IsSchemaStale);
    }

    [Fact]
    public async Task Library_filter_applies_to_every_page()
    {
        await TestSession.SignedInAsync();
        var client = new RdApiClient();
        var square = new LibraryFilters { AspectRatio = "1:1" };

        var first = await client.GetLibraryAsync(2, null, square);
        var second = await client.GetLibraryAsync(2, first.NextCursor, square);
        var items = first.Data.Concat(second.Data).ToList();

        Assert.True(first.HasMore);
        Assert.Equal(4, items.Select(i => i.Id).Distinct().Count());
        Assert.All(items, i => Assert.Equal(i.Width, i.Height));
    }

    [Fact]
    public async Task A_new_upload_is_listed_first()
    {
        await TestSession.SignedInAsync();
        var client = new RdApiClient();

        var created = await client.CreateUploadAsync(Png(64, 48, Color.Blue), "capture.png", "image/png");
        var uploads = await client.GetUploadsAsync(10, null);

        Assert.Equal((64, 48), (created.Width, created.Height));
        Assert.Equal(created.Id, uploads.Data[0].Id);
    }

    private static async Task<GenerationStatus> FinishedAsync(RdApiClient client, string requestId, string accountId)
    {
        for (var i = 0; i < 40; i++)
        {
            var status = await client.GetGenerationAsync(requestId, CancellationToken.None, accountId);
            if (status.IsTerminal) return status;
            await Task.Delay(250);
        }
        throw new TimeoutException("The run did not finish.");
    }

    private static byte[] Png(int width, int height, Color color)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
