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

    /// <summary>The panel open and signed in afresh with its own "Sign in" (behind the one gate), billing to the
    /// personal account with <paramref name="tokens"/> to spend. The program loads the tools and announces the account.</summary>
    public async Task<LormeTor.UI.MelvoVoPanel> ReadyPanelAsync(long tokens = 1000)
    {
        var session = TestSession.Session;
        var panel = OpenPanel();
        SignOut(panel);
        session.SetSelectedAccount("personal");
        var tabs = Ui.Find<TabControl>(panel);
        var create = Ui.Get(() => tabs.SelectedPage = tabs.Pages[0]);
        await SignInFromAsync(create);
        WaitForTools(create);
        TestApi.Server.SetBalance(session.CurrentUser.Uid, "personal", tokens);
        return panel;
    }

    /// <summary>A label only that tool's form shows, so a test knows which form is up.</summary>
    public static readonly Dictionary<string, string> FormMark = new()
    {
        ["tool_render"] = "Creativity", ["tool_concept"] = "Avoid", ["tool_model"] = "Mesh quality",
        ["tool_upscale"] = "Factor", ["tool_material"] = "Surfaces", ["tool_sketch"] = "Line weight",
    };

    /// <summary>Waits for Create to list the tools in its enabled picker and to finish loading the picked one, as a person
    /// does before picking another: "Loading the tool..." gone and that tool's form shown, with Generate below it.</summary>
    public static void WaitForTools(Control create) => Ui.WaitUntil(() =>
        Ui.All<DropDown>(create, d => d.Enabled && d.Items.Any(i => i.Text == "Render from Viewport")) is [var picker]
        && Ui.Text(create) is var text && text.Contains("Generate") && !text.Contains("Loading the tool...")
        && FormMark.TryGetValue(picker.SelectedKey ?? "", out var mark) && text.Contains(mark),
        "Create with its tools and the picked tool's form");

    /// <summary>Signed out with the Account tab's "Sign out" when the panel shows a session; then every tab offers sign-in.</summary>
    public static void SignOut(LormeTor.UI.MelvoVoPanel panel)
    {
        var account = Ui.Get(() => Ui.Find<TabControl>(panel).Pages.First(p => p.Text == "Account"));
        Ui.WaitUntil(() => Ui.Text(account) is var text && (text.Contains("Sign out") || text.Contains("Create a free account")), "the Account tab");
        if (Ui.Text(account).Contains("Sign out")) Ui.Click(account, "Sign out");
        Ui.WaitForText(account, "Create a free account");
    }

    /// <summary>Clicks <paramref name="button"/> on the sign-in view <paramref name="page"/> shows and approves the code it
    /// shows in the browser, as the user with <paramref name="email"/> (the seed user when null).</summary>
    public static async Task SignInFromAsync(Control page, string button = "Sign in", string email = null)
    {
        static bool IsCode(Label label) => label.Text?.Length == 9 && label.Text[4] == '-';
        Ui.Click(page, button);
        Ui.WaitUntil(() => Ui.All<Label>(page, IsCode).Count == 1, "the sign-in code");
        var code = Ui.Find<Label>(page, IsCode).Text;
        await TestSession.OpenInBrowserAsync(TestApi.Server.BaseUrl + "/device?user_code=" + code + (email == null ? "" : "&email=" + Uri.EscapeDataString(email)));
    }

    /// <summary>Signed in afresh with MelvoVoSignIn (behind the one gate), its printed link opened in the browser,
    /// billing to the personal account with 1000 tokens to spend.</summary>
    public async Task SignInWithCommandAsync()
    {
        var session = TestSession.Session;
        session.SignOut();
        session.SetSelectedAccount("personal");
        var (_, from) = await OpenCommandSignInLinkAsync();
        if (!Rhino.WaitFor("MelvoVo: signed in as", Ui.Timeout, from)) throw new TimeoutException("MelvoVoSignIn did not sign in:\n" + Rhino.History.Substring(from));
        TestApi.Server.SetBalance(session.CurrentUser.Uid, "personal", 1000);
    }

    /// <summary>Types MelvoVoSignIn and opens the link it prints in the browser: returns what it printed, and where the
    /// command line stood when the link was opened.</summary>
    public async Task<(string Shown, int From)> OpenCommandSignInLinkAsync()
    {
        var shown = Type("MelvoVoSignIn", "Waiting for approval...");
        var from = Rhino.History.Length;
        await TestSession.OpenInBrowserAsync(shown.Substring(shown.IndexOf("Approve it at ") + "Approve it at ".Length).Split(' ')[0]);
        return (shown, from);
    }

    /// <summary>Dismisses (or stops watching) every job Create's strip shows, as a person tidying up.</summary>
    public static void ClearJobStrip(Control create) => Ui.WaitUntil(() =>
    {
        Ui.All<Button>(create, b => b.Text is "Dismiss" or "Stop watching").FirstOrDefault()?.PerformClick();
        return LormeTor.UI.PanelSession.Shared.Jobs.Jobs.Count == 0;
    }, "an empty job strip");

    public void Dispose() => Rhino.Dispose();
}

/// <summary>Hears the program load the tool catalogue (its kits and tags follow every load of the tools).</summary>
public sealed class CatalogueLoad : IDisposable
{
    private volatile bool _heard;

    public CatalogueLoad() => LormeTor.UI.PanelSession.Shared.CurationChanged += OnChanged;

    private void OnChanged(object sender, EventArgs e) => _heard = true;

    public void Wait() => Ui.WaitUntil(() => _heard, "the tool catalogue to load");

    public void Dispose() => LormeTor.UI.PanelSession.Shared.CurationChanged -= OnChanged;
}
