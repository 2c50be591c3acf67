/*
 * Registers the plugin with Rhino to load at startup. During load it configures the shared session
 * and then registers the MelvoVo panel.
 */
using Rhino.PlugIns;
using Rhino.UI;
using LormeTor.UI;

namespace LormeTor;

public sealed class LormeTorPlugin : PlugIn
{
    public LormeTorPlugin()
    {
        // Instance is set here, so it holds this object once Rhino constructs the plugin. The
        // null! initializer only quiets nullability checks before that happens.
        Instance = this;
    }

    public static LormeTorPlugin Instance { get; private set; } = null!;

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
            // The session is configured before the panel is registered, so the panel's first
            // request sees a configured session. A throw from either call lands in the catch,
            // which writes the message to the command line; load still returns Success.
            RhinoSessionBootstrap.EnsureConfigured();
            Panels.RegisterPanel(
                this,
                typeof(MelvoVoPanel),
                "MelvoVo",
                global::System.Drawing.SystemIcons.Application);
        }
        catch (global::System.Exception ex)
        {
            errorMessage = "MelvoVo panel registration failed: " + ex.Message;
            Rhino.RhinoApp.WriteLine(errorMessage);
        }

        return LoadReturnCode.Success;
    }
}
