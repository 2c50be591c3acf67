using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;
using LormeTor.Tools;
using LormeTor.UI;

namespace LormeTor.Commands;

/// <summary>
/// The commands drive the same <see cref="PanelSession"/> the panel shows, so a
/// change made in Rhino's command line is the change the panel displays and the
/// change a submission uses. There is no state that only one of them can see.
/// </summary>
internal static class CommandContext
{
    /// <summary>
    /// The cached plan is only valid for the billing account recorded beside it. A null plan means
    /// the next RequireActiveTool fetches it again.
    /// </summary>
    private static ToolInputPlan _plan;
    private static string _planAccountId;

    public static PanelSession Session => PanelSession.Shared;

    /// <summary>The tool the next generation uses, remembered in the plugin settings.</summary>
    public static string ActiveToolId
    {
        get => PluginSettings.LastToolId;
        set
        {
            // Setting the same id again returns early, so the cached plan and the pinned capture
            // survive. The comparison is ordinal, so a change of case counts as a different tool.
            if (string.Equals(value, PluginSettings.LastToolId, StringComparison.Ordinal))
                return;
            // Choosing a different tool makes the last plan meaningless.
            PluginSettings.LastToolId = value;
            _plan = null;
            // The pinned capture was sized to the old tool's declared sizes, so it is dropped
            // along with the plan.
            ClearCapture();
        }
    }

    /// <summary>
    /// The options the viewport capture is taken with, not a one-off decision.
    /// They are kept for the next capture.
    /// </summary>
    public static bool IncludeGrid { get; set; }

    public static bool SelectedObjectsOnly { get; set; }

    /// <summary>
    /// A capture pinned by MelvoVoCapture. Generations use it until it is
    /// cleared or replaced.
    /// </summary>
    public static InputImage PinnedCapture { get; private set; }

    public static void PinCapture(InputImage capture) => PinnedCapture = capture;

    public static void ClearCapture() => PinnedCapture = null;

    // An empty catalog is loaded and waited on before a command reports that
    // no tools are available.
    public static bool RequireCatalog()
    {
        if (!RequireSignedIn()) return false;

        if (Session.IsBlocked)
        {
            RhinoApp.WriteLine("MelvoVo: your team has not granted this plugin. Ask your team admin, or run MelvoVoAccount to bill to your personal account.");
            return false;
        }

        if (Session.Tools.Count == 0)
        {
            RhinoApp.WriteLine("MelvoVo: loading the tool catalog...");
            Wait(() => Session.LoadToolsAsync(CancellationToken.None));
        }

        // This is checked again after the load, because a catalog that loads empty still leaves
        // nothing to run.
        if (Session.Tools.Count == 0)
        {
            RhinoApp.WriteLine("MelvoVo: no tools are available to this account.");
            return false;
        }
        return true;
    }

    public static bool RequireSignedIn()
    {
        if (!Session.IsSignedIn)
        {
            RhinoApp.WriteLine("MelvoVo: not signed in. Run MelvoVoSignIn.");
            return false;
        }

        // The account command reads the current user, so load it if it has
        // not been loaded yet.
        if (RdSession.Instance.CurrentUser == null)
            Wait(() => RdSession.Instance.RefreshAccountsAsync(CancellationToken.None));
        return true;
    }

    /// <summary>The active tool's plan, refetched if the saved tool changed.</summary>
    public static ToolInputPlan RequireActiveTool()
    {
        if (!RequireCatalog()) return null;

        // A different account can expose a different set of fields for what has
        // the same id, so the plan does not survive a switch of the billing account.
        var accountId = RdSession.Instance.SelectedAccountId;
        // Two null ids compare equal, so a plan fetched with no account selected is reused while
        // none is selected.
        if (!string.Equals(accountId, _planAccountId, StringComparison.Ordinal))
            _plan = null;

        if (_plan != null) return _plan;

        var toolId = ActiveToolId;
        if (string.IsNullOrWhiteSpace(toolId))
        {
            RhinoApp.WriteLine("MelvoVo: no tool chosen. Run MelvoVoTool.");
            return null;
        }

        try
        {
            // Only ApiException is reported as a missing tool. Other failures propagate to the
            // command's Report, and the plan stays null.
            var detail = Wait(() => Session.Client.GetToolAsync(toolId, CancellationToken.None));
            _plan = new ToolInputPlan(detail);
            _planAccountId = accountId;
            return _plan;
        }
        catch (ApiException ex)
        {
            RhinoApp.WriteLine("MelvoVo: the saved tool is no longer available (" + ex.Message + "). Run MelvoVoTool to pick another.");
            return null;
        }
    }

    /// <summary>
    /// Match by id or name, case-insensitively. Name matching is here because a
    /// person typing a tool wants the words they would say out loud.
    /// </summary>
    public static ToolSummary FindTool(string typed)
    {
        // typed must not be null, because the IndexOf below throws on a null value. Exact id or
        // name matches win before any partial match is tried.
        var exact = Session.Tools.FirstOrDefault(t =>
            string.Equals(t.Id, typed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t.Name, typed, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        var partial = Session.Tools
            .Where(t => t.Name.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();
        // A single partial match is accepted. For example, "ren" matching both "Render" and
        // "Rendered plan" lists those two names and returns null.
        if (partial.Count == 1) return partial[0];

        if (partial.Count > 1)
        {
            RhinoApp.WriteLine($"MelvoVo: \"{typed}\" matches {partial.Count} tools: {string.Join(", ", partial.Select(t => t.Name))}");
        }
        else
        {
            RhinoApp.WriteLine("MelvoVo: no tool matches \"" + typed + "\".");
        }

        return null;
    }

    public static string ActiveToolName()
    {
        var name = Session.Tools.FirstOrDefault(t => string.Equals(t.Id, ActiveToolId, StringComparison.Ordinal))?.Name;
        // This falls back to the raw id when the catalog lacks that tool, and to "(none)" when no
        // tool is saved.
        return name ?? (ActiveToolId ?? "(none)");
    }

    /// <summary>
    /// Render the active viewport at the size the active tool declares.
    /// </summary>
    public static InputImage CaptureActiveViewport(RhinoDoc doc, ToolInputPlan plan)
    {
        var view = doc?.Views?.ActiveView;
        var viewport = view?.ActiveViewport;
        if (view == null || viewport == null) return null;

        // plan may be null, in which case no declared sizes are passed and the size comes from the
        // viewport alone.
        var (width, height) = LormeTor.RhinoHost.ViewportCapture.ResolveTargetSize(
            viewport.Size.Width,
            viewport.Size.Height,
            plan?.DeclaredSizes);
        var captured = LormeTor.RhinoHost.ViewportCapture.Capture(doc, new LormeTor.RhinoHost.ViewportCapture.CaptureRequest
        {
            View = view,
            IncludeGrid = IncludeGrid,
            SelectedObjectsOnly = SelectedObjectsOnly,
            Width = width,
            Height = height,
            SourceLabel = viewport.Name ?? string.Empty,
        });
        return captured is null
            ? null
            : InputImage.FromCapture(captured, LormeTor.RhinoHost.ViewportCapture.BuildCaptureFileName(doc, DateTime.UtcNow));
    }

    public static string LastPrompt { get; set; } = string.Empty;

    /// <summary>Block a Rhino command on async work run off the calling thread.</summary>
    public static T Wait<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    /// <summary>
    /// Task.Run starts the work on the thread pool, so its awaits do not try to resume on the
    /// blocked command thread. GetResult rethrows the task's exception unwrapped rather than as an
    /// AggregateException.
    /// </summary>
    public static void Wait(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();

    public static void Report(Exception ex)
    {
        if (ex is ApiException api)
            RhinoApp.WriteLine($"MelvoVo: {api.Message} (code {api.Code ?? "none"})");
        else
            RhinoApp.WriteLine("MelvoVo: the command failed. " + ex.Message);
    }
}
