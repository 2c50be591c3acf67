using System;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Auth;

namespace LormeTor.UI;

/// <summary>
/// The dock's always-visible bottom line: who billing goes to, whether that account
/// has the plugin, and how many runs are in flight.
///
/// Asking you to sign in when it doesn't know says nothing, so this reports what it
/// actually knows instead.
/// </summary>
internal sealed class StatusStripView : Panel
{
    private readonly PanelSession _session;
    private readonly Label _dot;
    private readonly DropDown _billing;
    private readonly Label _jobs;
    private bool _suppressBillingChange;

    public StatusStripView(PanelSession session)
    {
        _session = session;

        _dot = new Label { Text = "●", TextColor = Theme.Muted, ToolTip = "Not signed in." };
        _billing = new DropDown { ToolTip = "Renders are billed to this account." };
        _billing.SelectedIndexChanged += OnBillingChanged;
        _jobs = new Label { Text = string.Empty, TextColor = Theme.Muted, Font = Theme.CaptionFont() };

        // Clicking the job count opens the Create tab.
        _jobs.ToolTip = "Click to open the Create tab.";
        _jobs.MouseDown += (_, _) => _session.RequestCreateTab();

        Padding = new Eto.Drawing.Padding(8, 4);
        Content = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _dot, new StackLayoutItem(_billing, expand: true), _jobs },
        };

        // Runs once here so the strip shows real state before the first external Refresh.
        Refresh();
    }

    public void Refresh()
    {
        var resolving = _session.IsResolvingAccount;
        var signedIn = _session.IsSignedIn;
        // Blocked counts only when signed in, so a signed-out session never shows the warning
        // colour.
        var blocked = signedIn && _session.IsBlocked;

        // Resolving is checked first so a half-known sign-in never shows as signed in or blocked.
        _dot.TextColor = resolving ? Theme.Muted : !signedIn ? Theme.Muted : blocked ? Theme.Warning : Theme.Accent;
        _dot.ToolTip = resolving ? "Checking your sign-in..." :
                       !signedIn ? "Not signed in." :
                       blocked ? "This team has not granted the Rhino plugin." :
                       _session.Rd.CurrentUser?.Email ?? "Signed in.";

        RefreshBillingTargets(blocked);

        var running = _session.Jobs.RunningCount;
        // No runs means an empty label, so nothing is left to click.
        _jobs.Text = running switch { 0 => string.Empty, 1 => "1 running", _ => $"{running} running" };

        // Nobody to bill to yet → nothing to switch, only "Checking sign-in...".
        _billing.Enabled = signedIn && !resolving;
    }

    private void RefreshBillingTargets(bool blocked)
    {
        var accounts = _session.BillingTargets();
        var selected = _session.Rd.SelectedAccountId;

        // Repopulating fires SelectedIndexChanged; we are reporting state, not being
        // asked to change it, so the handler backs off while the list is rebuilt.
        _suppressBillingChange = true;
        try
        {
            _billing.Items.Clear();
            foreach (var account in accounts)
            {
                // Only the selected account is marked, because blocked describes the current
                // selection, not every listed account.
                var label = blocked && string.Equals(account.Id, selected, StringComparison.Ordinal)
                    ? account.DisplayName + " (no access)"
                    : account.DisplayName;
                _billing.Items.Add(label, account.Id);
            }

            if (accounts.Count == 0)
            {
                // "Not signed in" and "still working it out" are different statements.
                _billing.Items.Add(
                    _session.IsResolvingAccount ? "Checking sign-in..." : "Not signed in",
                    string.Empty);
                _billing.SelectedIndex = 0;
            }
            else
            {
                // If the stored selection is no longer among the targets, the first account is
                // shown instead; the handler is suppressed here, so that fallback is never sent to
                // SelectAccountAsync and the session's selection stays as it was.
                _billing.SelectedKey = accounts.Any(t => string.Equals(t.Id, selected, StringComparison.Ordinal))
                    ? selected
                    : accounts[0].Id;
            }
        }
        finally
        {
            _suppressBillingChange = false;
        }
    }

    private async void OnBillingChanged(object? sender, EventArgs e)
    {
        if (_suppressBillingChange) return;

        var id = _billing.SelectedKey;
        // The placeholder row uses an empty key, so choosing it never triggers an account switch.
        if (string.IsNullOrWhiteSpace(id)) return;

        await _session
            .SelectAccountAsync(id!, CancellationToken.None)
            .ConfigureAwait(true);
    }
}
