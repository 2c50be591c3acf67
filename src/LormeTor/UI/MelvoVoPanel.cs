/*
 * Hosts the Create, Library, Uploads and Account tabs over one shared session, with a status strip
 * beneath, and routes events between them. Assets chosen in Library, Uploads or the pop-out
 * browser go to Create, and a sign-in from any tab runs Create's post-sign-in step. Session events
 * (account change, activate Create, view a result, job change) are passed through AsyncInvoke
 * before any control is touched. A finished job refreshes the strip, may log a notice, and may
 * raise one modal insert prompt. The session outlives the panel, so the four handlers subscribed
 * in the constructor are removed again in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using MelvoVo.PluginCore.Auth;

namespace LormeTor.UI;

/// <summary>The dockable MelvoVo panel: Create, Library, Uploads and Account.</summary>
[Guid("8c41a7d6-52be-4f19-b0a7-6e2d94f3c105")]
public sealed class MelvoVoPanel : Panel
{
    public const string PanelTitle = "MelvoVo";

    /// <summary>
    /// Read from the class's Guid attribute, so the id stays the same each time Rhino re-creates
    /// the panel.
    /// </summary>
    public static Guid PanelId => typeof(MelvoVoPanel).GUID;

    private readonly PanelSession _session;
    private readonly TabControl _tabs;
    private readonly TabPage _createPage;
    private readonly TabPage _libraryPage;
    private readonly TabPage _uploadsPage;
    private readonly CreateTabView _create;
    private readonly AssetGridView _library;
    private readonly AssetGridView _uploads;
    private readonly AccountTabView _account;
    private readonly StatusStripView _statusStrip;
    // Jobs already offered for insert, so a run is only ever offered once.
    private readonly HashSet<Jobs.GenerationJob> _offeredInsert = new();
    /// <summary>
    /// True while the insert dialog is modal. It stops a second success from stacking another
    /// prompt; a job skipped this way is not added to the offered set.
    /// </summary>
    private bool _offerOpen;
    /// <summary>
    /// At most one pop-out browser; it is cleared when the window closes.
    /// </summary>
    private AssetBrowserWindow? _assetBrowser;

    public MelvoVoPanel()
    {
        // The shared instance, so a re-created panel sees the same sign-in, jobs and results.
        _session = PanelSession.Shared;
        _create = new CreateTabView(_session);
        _library = new AssetGridView(_session, AssetSource.Library, showActionBar: true, allowPopOut: true);
        _uploads = new AssetGridView(_session, AssetSource.Uploads, showActionBar: true, allowPopOut: true);
        _account = new AccountTabView(_session);
        _statusStrip = new StatusStripView(_session);

        _library.AssetChosen += (_, image) => UseAsInput(image);
        _uploads.AssetChosen += (_, image) => UseAsInput(image);
        _library.PopOutRequested += (_, _) => OpenAssetBrowser(AssetSource.Library);
        _uploads.PopOutRequested += (_, _) => OpenAssetBrowser(AssetSource.Uploads);
        // A sign-in from any tab does what Create's does: accounts and tools loaded, then the change announced.
        _library.SignedIn += (_, _) => _create.AfterSignInAsync();
        _uploads.SignedIn += (_, _) => _create.AfterSignInAsync();
        _account.SignedIn += (_, _) => _create.AfterSignInAsync();

        _createPage = new TabPage { Text = "Create", Content = _create };
        _libraryPage = new TabPage { Text = "Library", Content = _library };
        _uploadsPage = new TabPage { Text = "Uploads", Content = _uploads };
        _tabs = new TabControl
        {
            Pages = { _createPage, _libraryPage, _uploadsPage, new TabPage { Text = "Account", Content = _account } },
        };
        _tabs.SelectedIndexChanged += OnTabChanged;

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 0,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { new StackLayoutItem(_tabs, true), new StackLayoutItem(_statusStrip, false) },
        };

        _session.AccountChanged += OnAccountChanged;
        _session.ActivateCreateRequested += OnActivateCreateRequested;
        _session.ViewResultRequested += OnViewResultRequested;
        _session.Jobs.JobChanged += OnJobChanged;
        // Runs without being awaited; the constructor returns at once and the restore finishes
        // later.
        if (RdSession.Instance.IsSignedIn) _ = RestoreAsync();
    }

    /// <summary>
    /// Brings back the previous sitting's account on launch.
    ///
    /// The restored account is then stated out loud in the message log, so a wrong guess does
    /// not run up charges in silence.
    /// </summary>
    private async Task RestoreAsync() =>
        await _session.ResolveAccountAsync(async () =>
        {
            // A failure in either refresh is logged to the command line and the announcement is
            // skipped, rather than the error leaving the callback.
            try
            {
                await RdSession.Instance.RefreshAccountsAsync();
                await _session.LoadToolsAsync();
                // Runs after both loads, so the billing targets it searches are current.
                AnnounceRestoredAccount();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"MelvoVo: could not restore the signed-in account. {ex.Message}");
            }
        });

    private void AnnounceRestoredAccount()
    {
        var selected = _session.Rd.SelectedAccountId;
        if (string.IsNullOrWhiteSpace(selected)) return;
        // Ordinal match on the id. If nothing is selected or no billing target matches, nothing is
        // written.
        var account = _session.BillingTargets().FirstOrDefault(account => string.Equals(account.Id, selected, StringComparison.Ordinal));
        if (account is null) return;
        RhinoApp.WriteLine($"MelvoVo: signed in, billing to {account.DisplayName}.");
    }

    private void RefreshAll()
    {
        _statusStrip.Refresh();
        _create.RefreshState();
        _account.Refresh();
        _library.RefreshSignedInState();
        _uploads.RefreshSignedInState();
    }

    /// <summary>
    /// Controls are only changed on the UI thread, whichever thread raised the session event.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e) => Application.Instance.AsyncInvoke(() => RefreshAll());
    private void OnActivateCreateRequested(object? sender, EventArgs e) => Application.Instance.AsyncInvoke(() => _tabs.SelectedPage = _createPage);
    private void OnViewResultRequested(object? sender, SessionResult result) => Application.Instance.AsyncInvoke(() => OpenResult(result));

    /// <summary>Rhino disposes a panel it re-creates; the shared session outlives it, so it lets go of it.</summary>
    protected override void Dispose(bool disposing)
    {
        // Without these removals the shared session would keep a disposed panel alive and keep
        // calling its handlers.
        if (disposing)
        {
            _session.AccountChanged -= OnAccountChanged;
            _session.ActivateCreateRequested -= OnActivateCreateRequested;
            _session.ViewResultRequested -= OnViewResultRequested;
            _session.Jobs.JobChanged -= OnJobChanged;
            _library.Dispose();
            _uploads.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The preview window, one per result. Generation stays in the panel.</summary>
    private void OpenResult(SessionResult result)
    {
        // Each request opens a new window, so the same result can be open more than once.
        var window = new ResultWindow(_session, result.Job, result.Job.InputPreview, result.Index);
        window.UseAsInputRequested += (_, image) => Application.Instance.AsyncInvoke(() => UseAsInput(image));
        window.ReuseInputsRequested += (_, job) => Application.Instance.AsyncInvoke(() =>
        {
            _tabs.SelectedPage = _createPage;
            _create.ReuseInputs(job);
        });
        window.Show();
    }

    /// <summary>Hands a library asset to Create as the input image or its mask.</summary>
    private void UseAsInput(InputImage image)
    {
        _session.RequestUseAsInput(image);
        _tabs.SelectedPage = _createPage;
    }

    private void OpenAssetBrowser(AssetSource source)
    {
        // An open browser is refocused on the requested source instead of a second window being
        // made.
        if (_assetBrowser is not null)
        {
            _assetBrowser.Focus(source);
            _tabs.SelectedPage = _createPage;
            return;
        }

        var window = new AssetBrowserWindow(_session, source);
        window.UseAsInputRequested += (_, image) =>
            Application.Instance.AsyncInvoke(() => UseAsInput(image));
        window.Closed += (_, _) => _assetBrowser = null;
        _assetBrowser = window;
        window.Show();
        _tabs.SelectedPage = _createPage;
    }

    private void OnTabChanged(object? sender, EventArgs e)
    {
        // Library and Uploads reload on every visit and the reload is not awaited; choosing
        // Account does nothing here.
        if (_tabs.SelectedPage == _libraryPage) _library.ReloadAsync();
        else if (_tabs.SelectedPage == _uploadsPage) _uploads.ReloadAsync();
        else if (_tabs.SelectedPage == _createPage) _create.OnActivated();
    }

    private void OnJobChanged(object? sender, Jobs.GenerationJob job)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            _statusStrip.Refresh();
            // The log notice depends on its own setting; the insert offer below is tried for every
            // success and filtered inside OfferInsert.
            if (job.State == Jobs.JobState.Succeeded && PluginSettings.NotifyWhenFinished)
                RhinoApp.WriteLine($"MelvoVo: {job.ToolName} finished. It is in the panel's Library tab, under This session.");
            if (job.State == Jobs.JobState.Succeeded) OfferInsert(job);
        });
    }

    /// <summary>Asks once whether to place a finished model in the document.</summary>
    private void OfferInsert(Jobs.GenerationJob job)
    {
        if (!job.FromPanel || !PluginSettings.OfferInsertWhenModelReady || _offerOpen) return;
        // HashSet.Add returns false for a job already seen, so each job is asked about at most
        // once. It is marked before the result lookup, so a job with no insertable result is never
        // reconsidered either.
        if (!_offeredInsert.Add(job)) return;
        var result = _session.SessionResults.FirstOrDefault(item => ReferenceEquals(item.Job, job) && item.IsInsertable);
        if (result is null) return;

        // Cleared in finally, so a failing dialog cannot leave prompts blocked for good.
        _offerOpen = true;
        try
        {
            var dialog = new ModelReadyDialog(job.ToolName);
            var insert = dialog.ShowModal(this);
            // Stored whatever the answer, so ticking it and choosing not to insert still turns the
            // offer off.
            if (dialog.DontAskAgain) PluginSettings.OfferInsertWhenModelReady = false;
            // The insert is not awaited; any non-blank status message it reports goes to the
            // command line.
            if (insert) _session.InsertIntoDocumentAsync(result, message =>
            {
                if (!string.IsNullOrWhiteSpace(message)) RhinoApp.WriteLine($"MelvoVo: {message}");
            });
        }
        finally { _offerOpen = false; }
    }
}
