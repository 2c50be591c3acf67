/*
 * Builds the account tab, switching between a sign-in view and a scrollable settings layout
 * according to the shared panel session. Refresh picks the body, fills the billing drop-down from
 * the session's billing targets, and toggles the token button, team note and access warning.
 * Picking a billing entry forwards its id to the session asynchronously. The preference checkboxes
 * write straight through to PluginSettings, and the buttons hand sign-out and browser pages to
 * RdSession.
 */
using System;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Auth;
using Rhino;
using LormeTor.UI.Controls;

namespace LormeTor.UI;

internal sealed class AccountTabView : Panel
{
    private readonly CheckBox _offerInsert;
    private readonly Label _email;
    private readonly Label _accessNote;
    private readonly DropDown _billing;
    private readonly Button _signOut;
    private readonly Button _getTokens;
    private readonly Label _teamBudgetNote;
    private readonly PanelSession _session;
    private Control? _signedInBody;
    private Control? _signedOutBody;
    /// <summary>
    /// This flag is true only while Refresh repopulates the drop-down. That way, clearing the items
    /// and assigning SelectedKey from code do not start an account switch in OnBillingChanged.
    /// </summary>
    private bool _suppressBillingChange;

    /// <summary>
    /// Built lazily by Refresh on first need and then reused. The signed-in body, by contrast, is
    /// built eagerly in the constructor.
    /// </summary>
    private Control BuildSignedOutBody()
    {
        var view = new SignedOutView(_session,
            "Sign in to render Rhino viewports, pick which account your renders are billed to, and manage this device.");
        // Re-raises the inner view's SignedIn event with this tab as the sender, so owners only
        // need to subscribe to the tab.
        view.SignedIn += (_, _) => SignedIn?.Invoke(this, EventArgs.Empty);
        return view;
    }

    /// <summary>Raised when a sign-in from this tab has finished.</summary>
    public event EventHandler? SignedIn;

    /// <summary>
    /// Its Content is swapped between the two bodies by Refresh. It must be assigned before the
    /// first Refresh call.
    /// </summary>
    private Panel _bodyHost;

    public AccountTabView(PanelSession session)
    {
        _session = session;
        _email = new Label { Wrap = WrapMode.Word };
        _accessNote = new Label
        {
            Font = SystemFonts.Default(7.5f),
            Wrap = WrapMode.Word,
            TextColor = Theme.Muted,
        };
        _billing = new DropDown();
        _billing.SelectedIndexChanged += OnBillingChanged;
        _signOut = new Button { Text = "Sign out" };
        _signOut.Click += (_, _) =>
        {
            // After SignOut, RaiseAccountChanged notifies the panel session's listeners. This
            // handler does not call Refresh itself.
            RdSession.Instance.SignOut();
            _session.RaiseAccountChanged();
        };

        _getTokens = new Button { Text = "Get more tokens..." };
        _getTokens.ToolTip = "Opens studio.example in your browser.";
        // The host's surface tag is appended as the surface query value of the opened page.
        _getTokens.Click += (_, _) => RdSession.OpenUrl(
            "https://studio.example/runnit/subscriptions?surface=" + RdSession.Host.SurfaceTag);

        _teamBudgetNote = new Label
        {
            Text = "Team token budgets are set by your account admin. Contact them to request more.",
            TextColor = Theme.Muted,
            Font = SystemFonts.Default(7.5f),
            Wrap = WrapMode.Word,
            Visible = false,
        };

        // Each preference checkbox starts from the stored value, and every toggle saves
        // immediately through the PluginSettings setter.
        var saveCaptures = new CheckBox
        {
            Text = "Save captures to Uploads",
            Checked = PluginSettings.SaveCapturesToUploads,
        };
        saveCaptures.CheckedChanged += (_, _) =>
            PluginSettings.SaveCapturesToUploads = saveCaptures.Checked == true;

        var notify = new CheckBox
        {
            Text = "Notify in the command line when a render finishes",
            Checked = PluginSettings.NotifyWhenFinished,
        };
        notify.CheckedChanged += (_, _) =>
            PluginSettings.NotifyWhenFinished = notify.Checked == true;

        _offerInsert = new CheckBox
        {
            Text = "Ask to insert 3D models when they finish",
            Checked = PluginSettings.OfferInsertWhenModelReady,
        };
        _offerInsert.CheckedChanged += (_, _) =>
            PluginSettings.OfferInsertWhenModelReady = _offerInsert.Checked == true;

        var privacy = new Button { Text = "Privacy policy" };
        privacy.Click += (_, _) => RdSession.OpenPrivacyPolicy();

        var terms = new Button { Text = "Terms of service" };
        terms.Click += (_, _) => RdSession.OpenTermsOfService();

        var manageDevices = new Button { Text = "Manage connected devices" };
        manageDevices.Click += (_, _) => RdSession.OpenManageDevices();

        _signedInBody = new Scrollable
        {
            ExpandContentWidth = true,
            Border = BorderType.None,
            Content = new StackLayout
            {
                Padding = 9,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    Group("Account", _email, _signOut, manageDevices),
                    Group("Billing",
                        new Label
                        {
                            Text = "Renders are billed to the account selected here. "
                                   + "Client work should not land on your personal account.",
                            TextColor = Theme.Muted,
                            Font = SystemFonts.Default(7.5f),
                            Wrap = WrapMode.Word,
                        },
                        _billing,
                        _accessNote,
                        _getTokens,
                        _teamBudgetNote),
                    Group("Plugin", saveCaptures, notify, _offerInsert, new Label
                    {
                        Text = "Version " + Version() + ", Rhino 8",
                        TextColor = Theme.Muted,
                        Font = SystemFonts.Default(7.5f),
                    }),
                    Group("Legal", privacy, terms),
                },
            },
        };
        _bodyHost = new Panel();
        Content = _bodyHost;
        // This must follow the _bodyHost assignment, because Refresh sets _bodyHost.Content.
        Refresh();
    }

    public void Refresh()
    {
        // Re-reads the stored preference, so the checkbox matches it on each refresh even if it
        // was changed elsewhere.
        _offerInsert.Checked = PluginSettings.OfferInsertWhenModelReady;
        var signedIn = _session.IsSignedIn;

        // While the account is still resolving, the signed-in layout is shown with a checking
        // message instead of the sign-in view.
        if (!signedIn && !_session.IsResolvingAccount)
        {
            _signedOutBody ??= BuildSignedOutBody();
            _bodyHost.Content = _signedOutBody;
            return;
        }

        _bodyHost.Content = _signedInBody;
        // While resolving, this shows "Checking your sign-in...". When signed in without a known
        // email, it shows "Signed in.".
        _email.Text = _session.IsResolvingAccount
            ? "Checking your sign-in..."
            : signedIn ? _session.Rd.CurrentUser?.Email ?? "Signed in." : "Not signed in.";
        _signOut.Enabled = signedIn;

        _billing.Enabled = signedIn;

        // The finally block resets the flag even if fetching or adding billing targets throws, so
        // later user selections are not ignored.
        _suppressBillingChange = true;
        try
        {
            var accounts = _session.BillingTargets();
            _billing.Items.Clear();
            foreach (var account in accounts)
            {
                // Personal vs team shown everywhere so a render is never silently
                // charged to the wrong pool.
                var suffix = account.IsPersonal ? " (personal)" : " (team)";
                // The account id is the item key, and SelectedKey and OnBillingChanged both work
                // with that key.
                _billing.Items.Add(account.DisplayName + suffix, account.Id);
            }

            if (accounts.Count > 0)
            {
                // Example: with targets A and B, a stored selection of B selects B, while a stored
                // C or null selects A. Because events are suppressed, falling back to A changes
                // only what the drop-down shows, not the session's selection.
                _billing.SelectedKey = accounts.Any(a =>
                        string.Equals(a.Id, _session.Rd.SelectedAccountId, StringComparison.Ordinal))
                    ? _session.Rd.SelectedAccountId!
                    : accounts[0].Id;
            }
        }
        finally
        {
            _suppressBillingChange = false;
        }

        // A team selection hides the token button and shows the admin budget note. A personal
        // account or no selection shows the button instead. Both stay hidden while resolving,
        // because signedIn is false then.
        var isTeam = _session.Rd.SelectedAccount?.IsTeam ?? false;
        _getTokens.Visible = signedIn && !isTeam;
        _teamBudgetNote.Visible = signedIn && isTeam;

        // The text is cleared whenever the blocked warning does not apply, so an earlier warning
        // does not linger.
        _accessNote.Text = signedIn && _session.IsBlocked
            ? "This team has not granted the Rhino plugin. "
              + "Ask a team admin for permission, or bill to your personal account."
            : string.Empty;
        _accessNote.TextColor = _session.IsBlocked ? Theme.Warning : Theme.Muted;
    }

    /// <summary>
    /// Exits early on suppressed refresh changes and on blank keys, for example when the item list
    /// was just cleared.
    /// </summary>
    private async void OnBillingChanged(object? sender, EventArgs e)
    {
        if (_suppressBillingChange)
        {
            return;
        }

        var id = _billing.SelectedKey;
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI context. The view is not refreshed here; the
        // session applies the selection.
        await _session.SelectAccountAsync(id).ConfigureAwait(true);
    }

    /// <summary>
    /// Wraps the children, in argument order, in a captioned GroupBox containing a vertical stack
    /// stretched to its width.
    /// </summary>
    private static Control Group(string caption, params Control[] children)
    {
        var inner = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        foreach (var child in children)
        {
            inner.Items.Add(child);
        }

        return new GroupBox
        {
            Text = caption,
            Content = new Panel { Padding = 6, Content = inner },
        };
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, then a fixed fallback. A
    /// reflection failure is reported on the command line and also returns the fallback.
    /// </summary>
    private static string Version()
    {
        try
        {
            return typeof(AccountTabView).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
                ?? typeof(AccountTabView).Assembly.GetName().Version?.ToString()
                ?? "0.1.0";
        }
        catch (Exception)
        {
            RhinoApp.WriteLine(
                "MelvoVo: could not read the plugin version.");
            return "0.1.0";
        }
    }
}
