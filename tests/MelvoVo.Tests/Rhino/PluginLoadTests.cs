using Eto.Forms;
using LormeTor;
using LormeTor.UI;
using MelvoVo.PluginCore.Auth;
using MelvoVo.Tests.TestSupport;
using Rhino.UI;
using Xunit;

namespace MelvoVo.Tests.RhinoSide;

/// <summary>The plug-in as the Rhino host loads it: OnLoad, the panel, and the signed-out panel.</summary>
public class PluginLoadTests
{
    [Fact]
    public void Loading_configures_the_session_and_registers_the_panel_that_MelvoVo_toggles()
    {
        using var host = new TestHost();

        Assert.Same(RhinoHostIdentity.Instance, RdSession.Host);
        host.Type("MelvoVo", "MelvoVo panel opened.");
        Assert.True(Panels.IsPanelVisible(MelvoVoPanel.PanelId));
        host.Type("MelvoVo", "MelvoVo panel closed.");
        Assert.False(Panels.IsPanelVisible(MelvoVoPanel.PanelId));
    }

    [Fact]
    public async Task Signed_out_every_tab_offers_sign_in_and_signing_in_ends_with_the_session_store_refusal()
    {
        TestSession.SignedOutWithPlatformStore();
        PanelSession.Shared.RaiseAccountChanged();
        using var host = new TestHost();
        host.Type("MelvoVo", "MelvoVo panel opened.");
        var panel = Panels.GetPanel<MelvoVoPanel>(Rhino.RhinoDoc.ActiveDoc);
        var tabs = Ui.Find<TabControl>(panel);

        foreach (var page in Ui.Get(() => tabs.Pages.ToList()))
        {
            Ui.Run(() => tabs.SelectedPage = page);
            Ui.WaitForText(page, "Create a free account");
            Assert.True(Ui.Button(page, "Sign in").Enabled, page.Text);
        }

        var create = Ui.Get(() => tabs.Pages[0]);
        Ui.Click(create, "Sign in");
        Ui.WaitUntil(() => Ui.All<Label>(create, l => l.Text.Length == 9 && l.Text[4] == '-').Count == 1, "the sign-in code");
        var code = Ui.Find<Label>(create, l => l.Text.Length == 9 && l.Text[4] == '-').Text;
        await TestSession.OpenInBrowserAsync(TestApi.Server.BaseUrl + "/device?user_code=" + code);

        Ui.WaitForText(create, "Sign in failed: This operating system has no secret store the plugin can use, so the session cannot be saved.");
        Assert.False(RdSession.Instance.IsSignedIn);
    }
}
