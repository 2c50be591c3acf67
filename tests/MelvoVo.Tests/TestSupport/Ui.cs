using Eto.Forms;
using RhinoHost;

namespace MelvoVo.Tests.TestSupport;

/// <summary>
/// Acting on the panel as a person would, through the Eto stand-in's public members: everything runs on
/// Eto's UI thread, controls are found by what they show, and waits poll until the screen says so.
/// </summary>
public static class Ui
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static void Run(Action action) => Application.Instance.Invoke(action);

    public static T Get<T>(Func<T> read) => Application.Instance.Invoke(read);

    /// <summary>Every control under <paramref name="root"/> of type <typeparamref name="T"/> that is showing.</summary>
    public static List<T> All<T>(Control root, Func<T, bool> match = null) where T : Control =>
        Get(() => Within(root).OfType<T>().Where(c => Showing(c, root) && (match == null || match(c))).ToList());

    public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control =>
        All(root, match).FirstOrDefault() ?? throw new InvalidOperationException($"No {typeof(T).Name} showing that matches.");

    public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

    /// <summary>Clicks a showing, enabled button, as a person can.</summary>
    public static void Click(Control root, string text) => Run(() =>
    {
        var button = Button(root, text);
        if (!button.Enabled) throw new InvalidOperationException($"\"{text}\" is disabled.");
        button.PerformClick();
    });

    /// <summary>All text the showing labels, buttons and text boxes under <paramref name="root"/> hold.</summary>
    public static string Text(Control root) => Get(() => string.Join("\n", Within(root).Where(c => Showing(c, root)).Select(c => c switch
    {
        Label l => l.Text,
        Button b => b.Text,
        TextControl t => t.Text,
        _ => null,
    }).Where(t => !string.IsNullOrEmpty(t))));

    /// <summary>Polls (on the UI thread) until <paramref name="condition"/> holds.</summary>
    public static void WaitUntil(Func<bool> condition, string what, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? Timeout);
        while (!Get(condition))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public static void WaitForText(Control root, string text, TimeSpan? timeout = null) =>
        WaitUntil(() => Text(root).Contains(text), $"\"{text}\" in:\n{Text(root)}", timeout);

    private static IEnumerable<Control> Within(Control root) =>
        root is Container c ? new[] { root }.Concat(c.Children) : new[] { root };

    private static bool Showing(Control control, Control root)
    {
        for (var c = control; c != null; c = c.Parent)
        {
            if (!c.Visible) return false;
            if (c == root) return true;
        }
        return true;
    }
}

/// <summary>The Rhino host started in-process against the API stand-in, typed at as a person would.</summary>
public sealed class TestHost : IDisposable
{
    public RhinoHostSession Rhino { get; }

    public TestHost(params string[] args)
    {
        _ = TestApi.Server;
        Rhino = RhinoHostSession.Start(args);
    }

    /// <summary>Types <paramref name="line"/> and waits for <paramref name="expected"/> to show after it.</summary>
    public string Type(string line, string expected)
    {
        var from = Rhino.History.Length;
        Rhino.Type(line);
        if (!Rhino.WaitFor(expected, Ui.Timeout, from))
            throw new TimeoutException($"\"{expected}\" did not follow \"{line}\":\n{Rhino.History.Substring(from)}");
        return Rhino.History.Substring(from);
    }

    /// <summary>The MelvoVo panel, opened with the MelvoVo command when it is not showing.</summary>
    public LormeTor.UI.MelvoVoPanel OpenPanel()
    {
        if (!global::Rhino.UI.Panels.IsPanelVisible(LormeTor.UI.MelvoVoPanel.PanelId))
            Type("MelvoVo", "MelvoVo panel opened.");
        return global::Rhino.UI.Panels.GetPanel<LormeTor.UI.MelvoVoPanel>(global::Rhino.RhinoDoc.ActiveDoc);
    }

    /// <summary>Signed in with <paramref name="tokens"/> to spend and the panel open, told of it as a sign-in
    /// from the panel tells it: the account's tools loaded, then the account change announced.</summary>
    public async Task<LormeTor.UI.MelvoVoPanel> ReadyPanelAsync(long tokens = 1000)
    {
        await TestSession.ReadyAsync(tokens);
        await LormeTor.UI.PanelSession.Shared.LoadToolsAsync();
        var panel = OpenPanel();
        Ui.Run(LormeTor.UI.PanelSession.Shared.RaiseAccountChanged);
        return panel;
    }

    /// <summary>Dismisses (or stops watching) every job Create's strip shows, as a person tidying up.</summary>
    public static void ClearJobStrip(Control create) => Ui.WaitUntil(() =>
    {
        Ui.All<Button>(create, b => b.Text is "Dismiss" or "Stop watching").FirstOrDefault()?.PerformClick();
        return LormeTor.UI.PanelSession.Shared.Jobs.Jobs.Count == 0;
    }, "an empty job strip");

    public void Dispose() => Rhino.Dispose();
}
