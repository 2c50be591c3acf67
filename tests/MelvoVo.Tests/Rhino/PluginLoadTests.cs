/*
 * Checks the plug-in as Rhino loads it. The MelvoVo command toggles the registered panel open and
 * closed. Signing in from the panel's Create tab with the platform token store fails at the end,
 * because the session cannot be saved, and leaves the session signed out.
 */
using Eto.Forms;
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
    public void Loading_registers_the_panel_that_MelvoVo_toggles()
    {
        using var host = new TestHost();

        host.Type("MelvoVo", "MelvoVo panel opened.");
        Assert.True(Panels.IsPanelVisible(MelvoVoPanel.PanelId));
        // Typing the same command again hides the panel it just showed.
        host.Type("MelvoVo", "MelvoVo panel closed.");
        Assert.False(Panels.IsPanelVisible(MelvoVoPanel.PanelId));
    }

    [Fact]
    public async Task Signing_in_from_the_panel_ends_with_the_session_store_refusal()
    {
        using var host = new TestHost();
        var panel = host.OpenPanel();
        TestHost.SignOut(panel);
        // The store is swapped after the panel's sign-out. The next Session use would put the
        // DPAPI store back.
        TestSession.SignedOutWithPlatformStore();
        var create = Ui.Get(() => Ui.Find<TabControl>(panel).Pages[0]);

        await TestHost.SignInFromAsync(create);

        // The panel shows the same refusal as the command, prefixed "Sign in failed:".
        Ui.WaitForText(create, "Sign in failed: This operating system has no secret store the plugin can use, so the session cannot be saved.");
        Assert.False(RdSession.Instance.IsSignedIn);
    }
}
