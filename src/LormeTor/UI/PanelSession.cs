using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;
using LormeTor.Jobs;
using LormeTor.Services;

namespace LormeTor.UI;

/// <summary>
/// One finished output from this session's runs, kept so it can be used again after the job has
/// left the job list: brought into the model, saved, or shown bigger than the tile.
/// </summary>
internal sealed class SessionResult
{
    public SessionResult(GenerationJob job, int index, Bitmap? preview)
    {
        Job = job;
        Index = index;
        Preview = preview;
    }

    public GenerationJob Job { get; }

    public int Index { get; }

    public Bitmap? Preview { get; }

    /// <summary>
    /// Null when the job currently holds fewer outputs than this index needs.
    /// </summary>
    public GenerationOutput? Output => Index < Job.Outputs.Count ? Job.Outputs[Index] : null;

    public MediaKind Kind => Job.OutputKind(Index);

    public bool IsImage => Kind == MediaKind.Image;

    /// <summary>Models can be brought into the model; point clouds are kept for the pipeline file.</summary>
    public bool IsInsertable => Kind == MediaKind.Asset3D && Tools.ModelInsertPlan.MightImport(FileName);

    public string? RequestId => Job.RequestId;

    /// <summary>
    /// Identifies this result; the tile grid re-renders everything when the collection changes, so
    /// this is how an entry keeps its place and its scroll position across that.
    /// </summary>
    public string Key => $"session:{Job.StartedUtc.Ticks}:{Index}";

    public string Label => Job.ToolName;

    public string FileName
    {
        get
        {
            var ext = Output?.Extension ?? ".png";
            // Local time, with a 1-based number after it. Index 0 gets "-1", and an output without
            // an extension gets ".png".
            return $"{Job.ToolName}-{Job.StartedUtc.ToLocalTime():yyyyMMdd-HHmmss}-{Index + 1}{ext}";
        }
    }
}

/// <summary>
/// State shared between the panel's tabs.
///
/// The account selector lives in the panel's shared title rather than on any one tab, so the
/// account it picks has to reach every view that reads the API: the viewport and image tabs, and
/// the Library and Uploads grids. One instance is shared across the process rather than per panel,
/// because Rhino re-creates the panel when it docks onto a new side.
/// </summary>
internal sealed class PanelSession
{
    private const int MaxRecentTools = 8;

    /// <summary>
    /// A single slot: a second fetch finishing before the command takes the first overwrites it.
    /// </summary>
    private (SessionResult result, byte[] bytes)? _pendingInsert;
    private readonly List<string> _recentToolIds = new();
    /// <summary>
    /// Lazy's default mode is thread-safe, so a first access from two threads still builds one
    /// instance.
    /// </summary>
    private static readonly Lazy<PanelSession> LazyShared = new(() => new PanelSession());

    // The job queue reports back on a worker thread, so the outputs it has finished are written
    // under a lock and read as a snapshot.
    private readonly object _resultsLock = new();
    private readonly List<SessionResult> _sessionResults = new();

    /// <summary>
    /// Recording a job twice would duplicate its tiles if JobChanged reports the same succeeded job
    /// again.
    /// </summary>
    private readonly HashSet<GenerationJob> _recorded = new();

    private readonly object _insertLock = new();

    public IReadOnlyList<ToolSummary> Tools { get; private set; } = new List<ToolSummary>();

    public IReadOnlyList<Kit> Kits { get; private set; } = new List<Kit>();

    /// <summary>
    /// The filterable tool tags, grouped by type. Empty when the catalogue is unavailable, in which
    /// case the filter rows are hidden rather than shown empty.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<ToolTag>> ToolTags { get; private set; } =
        new Dictionary<string, IReadOnlyList<ToolTag>>();

    /// <summary>Most recently used first, capped. In-memory only: a fresh Rhino session starts unranked.</summary>
    public IReadOnlyList<string> RecentToolIds => _recentToolIds;

    public bool IsSignedIn => Rd.IsSignedIn;

    private PanelSession()
    {
        Client = new RdApiClient();
        Thumbnails = new ThumbnailCache(Client);
        Jobs = new JobQueue(Client);
        Jobs.JobChanged += OnJobChanged;

        // The current hash of a tool's fields is read from the catalogue.
        // Best-effort: when the catalogue cannot be reached, no hash is returned.
        Jobs.ToolFieldsHashRefresher = async (toolId, ct) =>
        {
            try
            {
                var tool = await Client.GetToolAsync(toolId, ct).ConfigureAwait(false);
                return tool.ToolFieldsHash;
            }
            catch (Exception)
            {
                // Null means the current hash is unknown.
                return null;
            }
        };
    }

    /// <summary>The one session the whole process shares.</summary>
    public static PanelSession Shared => LazyShared.Value;

    public RdApiClient Client { get; }

    public ThumbnailCache Thumbnails { get; }

    public JobQueue Jobs { get; }

    public RdSession Rd => RdSession.Instance;

    /// <summary>
    /// True while the account list is still being resolved at startup, so the account button reads
    /// as loading rather than as a prompt to sign in.
    /// </summary>
    public bool IsResolvingAccount { get; private set; }

    /// <summary>
    /// Runs the startup account lookup, flagging it as in progress for as long as it takes.
    /// </summary>
    public async Task ResolveAccountAsync(Func<Task> work)
    {
        // The event fires before and after, so views show loading and then the result. Finally
        // clears the flag even when the work throws, and the exception still reaches the caller.
        IsResolvingAccount = true;
        RaiseAccountChanged();
        try
        {
            await work().ConfigureAwait(true);
        }
        finally
        {
            IsResolvingAccount = false;
            RaiseAccountChanged();
        }
    }

    public bool IsBlocked => Rd.IsPluginBlockedForSelectedTeam;

    /// <summary>
    /// Raised when the account selection, its balance, or its tool list changes, so views reload
    /// rather than showing data for the wrong account. Raised on the UI thread.
    /// </summary>
    public event EventHandler? AccountChanged;

    /// <summary>
    /// The catalogue's kits, or why they could not be loaded. Read as a snapshot: it is replaced
    /// rather than mutated, so a reader holding the previous value keeps a consistent view.
    /// </summary>
    public CurationState KitsState { get; private set; }

    /// <summary>Raised when the kits or the tool tags load or fail to, so the tool browser can re-curate.</summary>
    public event EventHandler? CurationChanged;

    /// <summary>Raised when an image should become an input slot on the model tab. UI thread.</summary>
    public event EventHandler<InputImage>? UseAsInputRequested;

    /// <summary>
    /// Raised when some other tab wants the panel brought to the front, such as the viewport tab
    /// handing off a tool that needs an image to a tab that has one. UI thread.
    /// </summary>
    public event EventHandler? ActivateCreateRequested;

    /// <summary>
    /// Raised when the session-results list gains entries, which happens when a job succeeds.
    /// </summary>
    public event EventHandler? SessionResultsChanged;

    /// <summary>
    /// What this Rhino session has produced, newest first. A snapshot rather than the live list, so
    /// enumerating it is safe while a job involved could finish at the same moment.
    /// </summary>
    public IReadOnlyList<SessionResult> SessionResults
    {
        // The copy is taken under the lock, and callers may enumerate it freely.
        get { lock (_resultsLock) { return _sessionResults.ToList(); } }
    }

    /// <summary>Raised when a result should be shown bigger than its tile. UI thread.</summary>
    public event EventHandler<SessionResult>? ViewResultRequested;

    public void RequestViewResult(SessionResult result)
    {
        ViewResultRequested?.Invoke(this, result);
    }

    /// <summary>
    /// Fetches a result's model and hands it to the insert command, which picks it up through
    /// <see cref="TakePendingInsert"/>. Progress and failures are reported on the UI thread.
    /// </summary>
    public async Task InsertIntoDocumentAsync(SessionResult result, Action<string> report)
    {
        // After the ConfigureAwait(false) below, this method continues off the UI thread, so every
        // report is posted back to it.
        void Report(string message) => Application.Instance.AsyncInvoke(() => report?.Invoke(message));

        if (!result.IsInsertable)
        {
            Report(MelvoVo.PluginCore.Api.MediaKinds.DisplayName(result.Kind) +
                   " results cannot be inserted into the model.");
            return;
        }

        try
        {
            Report("Fetching the model...");
            // The lock is needed because the insert command reads the slot on the UI thread while
            // this runs on a pool thread.
            var bytes = await FetchResultAsync(result, CancellationToken.None).ConfigureAwait(false);
            lock (_insertLock)
            {
                // The slot is filled before the script runs, because the command collects the
                // model through TakePendingInsert.
                _pendingInsert = (result, bytes);
            }

            // The insert command runs on the UI thread.
            Application.Instance.AsyncInvoke(() =>
            {
                // When the script does not run, the slot is cleared so a later run of the command
                // does not insert this stale model.
                if (RhinoApp.RunScript("_MelvoVoInsertLast", echo: false))
                {
                    report?.Invoke(string.Empty);
                    return;
                }

                lock (_insertLock) { _pendingInsert = null; }
                report?.Invoke("Finish or cancel the current Rhino command, then insert again.");
            });
        }
        catch (Exception ex)
        {
            Report("Could not fetch the model: " + ex.Message);
        }
    }

    public (SessionResult result, byte[] bytes)? TakePendingInsert()
    {
        lock (_insertLock)
        {
            // Reading and clearing happen under one lock, so a pending model is handed out at most
            // once.
            var pending = _pendingInsert;
            _pendingInsert = null;
            return pending;
        }
    }

    /// <summary>
    /// Re-reads a finished run and fetches the output it recorded, when the file is no longer at
    /// the URL the original response carried.
    ///
    /// Generated files are kept for 14 days and each carries an expiry, so a URL captured when the
    /// job finished stops working; asking again is what the API is for, and it is the only way to
    /// get the file back rather than having to regenerate it.
    /// </summary>
    public async Task<byte[]> FetchResultAsync(SessionResult result, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(result.RequestId))
        {
            throw new InvalidOperationException("This run has no request id to fetch from.");
        }

        // The fetch bills the account that ran the job, not the one selected now.
        var status = await Client.GetGenerationAsync(result.RequestId, ct, result.Job.AccountId).ConfigureAwait(true);
        // These failures throw InvalidOperationException, and the message is written to be shown
        // as it stands.
        if (result.Index >= status.Outputs.Count)
        {
            throw new InvalidOperationException("That result is no longer part of the run.");
        }

        var output = status.Outputs[result.Index];
        if (output.Expired || string.IsNullOrWhiteSpace(output.Url))
        {
            throw new InvalidOperationException(
                "This render has expired. Generated files are kept for 14 days, and this one is past that.");
        }

        return await Client.DownloadAsync(output.Url, ct).ConfigureAwait(true);
    }

    private void OnJobChanged(object? sender, GenerationJob job)
    {
        // Failed runs, and successes with no outputs, add nothing and raise no event.
        if (job.State != JobState.Succeeded || job.OutputCount == 0)
        {
            return;
        }

        lock (_resultsLock)
        {
            if (!_recorded.Add(job))
            {
                return;
            }

            for (var index = 0; index < job.OutputCount; index++)
            {
                // When there are fewer thumbnails than outputs, the extra results get a null
                // preview.
                var preview = index < job.Thumbnails.Count ? job.Thumbnails[index] : null;
                // Each output is pushed to the front, so one job's outputs end up highest index
                // first. Three outputs land as 2, 1, 0.
                _sessionResults.Insert(0, new SessionResult(job, index, preview));
            }
        }

        // This is raised outside the lock on the job queue's thread, so handlers marshal to the UI
        // thread themselves.
        SessionResultsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Tags of one type, which a filter group is built from.</summary>
    public IReadOnlyList<ToolTag> ToolTagsOfType(string type)
    {
        // An unknown type gives an empty list, never null.
        return ToolTags.TryGetValue(type, out var tags) ? tags : new List<ToolTag>();
    }

    public void RaiseAccountChanged()
    {
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RequestUseAsInput(InputImage image)
    {
        UseAsInputRequested?.Invoke(this, image);
    }

    public void RequestCreateTab()
    {
        ActivateCreateRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves a tool to the front of the recents list, trimming the list back to its cap.
    /// </summary>
    public void NoteToolUsed(string? toolId)
    {
        // Null or blank ids are not recorded.
        if (string.IsNullOrWhiteSpace(toolId))
        {
            return;
        }

        // Removing before inserting keeps each id once. Using c on [a, b, c] gives [c, a, b], and
        // a ninth distinct id drops the oldest.
        _recentToolIds.Remove(toolId);
        _recentToolIds.Insert(0, toolId!);
        while (_recentToolIds.Count > MaxRecentTools)
        {
            _recentToolIds.RemoveAt(_recentToolIds.Count - 1);
        }
    }

    public async Task<IReadOnlyList<ToolSummary>> LoadToolsAsync(CancellationToken ct = default)
    {
        // Tools are replaced before curation starts. Curation is not awaited, so this returns
        // before kits and tags arrive.
        Tools = await Client.GetAllToolsAsync(ct: ct).ConfigureAwait(true);

        // Kits and tags load in the background, independently of the tools. A failure leaves
        // the catalogue unfiltered rather than empty, which would hide the whole browser.
        _ = LoadCurationAsync();

        return Tools;
    }

    private async Task LoadCurationAsync()
    {
        // The state drops back to Loading on every reload, with no event until the load finishes.
        KitsState = CurationState.Loading;
        try
        {
            // ConfigureAwait(false) means CurationChanged can be raised off the UI thread.
            Kits = await Client.GetKitsAsync(CancellationToken.None).ConfigureAwait(false);
            KitsState = CurationState.Ready;
        }
        catch (Exception ex)
        {
            Kits = new List<Kit>();
            KitsState = CurationState.Unavailable;
            RhinoApp.WriteLine("MelvoVo: could not load kits, so the tool browser lists every tool instead. " + ex.Message);
        }

        // The event fires twice per load, once after kits and once after tags, so listeners
        // re-curate each time.
        CurationChanged?.Invoke(this, EventArgs.Empty);

        // The filter groups load independently of the kits and the tools, and a failure leaves
        // the catalogue unfiltered rather than empty, which would hide the whole browser.
        try
        {
            var tags = await Client.GetToolTagsAsync(CancellationToken.None).ConfigureAwait(false);
            ToolTags = ToolTagTypes.GroupByType(tags);
        }
        catch (Exception ex)
        {
            ToolTags = new Dictionary<string, IReadOnlyList<ToolTag>>();
            RhinoApp.WriteLine("MelvoVo: could not load tool tags, so the Model family and " +
                "Media filters are unavailable. " + ex.Message);
        }

        CurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switches the account a tool runs against, then reloads the tool catalogue.
    ///
    /// The account id is part of the tools the API returns, so switching accounts without reloading
    /// the catalogue would leave cost previews and run records pointing at an account that cannot
    /// pay for them. Reload happens before <see cref="AccountChanged"/> so views that rebuild on
    /// that event already see the new catalogue.
    /// </summary>
    public async Task SelectAccountAsync(string? accountId, CancellationToken ct = default)
    {
        // Reselecting the current account, compared ordinally with nulls equal, does nothing and
        // raises no event.
        if (string.Equals(accountId, Rd.SelectedAccountId, StringComparison.Ordinal))
        {
            return;
        }

        var previous = Rd.SelectedAccountId;
        // The selection is set first so the refresh and the tool load run against the new account.
        Rd.SetSelectedAccount(accountId);
        try
        {
            await Rd.RefreshAccountsAsync(ct).ConfigureAwait(true);
            await LoadToolsAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The catalogue is still the previous account's, so that account stays selected.
            Rd.SetSelectedAccount(previous);
            RhinoApp.WriteLine("MelvoVo: switching account failed. " + ex.Message);
        }

        // This fires on failure too, so views re-read the restored selection.
        RaiseAccountChanged();
    }

    /// <summary>
    /// Saves a capture into the account's Uploads, so the picture of the model is something the
    /// user did not have to find afterwards to get it back.
    ///
    /// Best-effort and quiet: a failure is written to the log rather than shown, because it is
    /// background work the run has already moved past and a dialog per failed upload would be unusable.
    /// </summary>
    public async Task MirrorCaptureToUploadsAsync(InputImage? capture)
    {
        if (!PluginSettings.SaveCapturesToUploads)
        {
            return;
        }

        // Only viewport captures that hold bytes are saved.
        if (capture?.Bytes == null || !capture.IsViewportCapture)
        {
            return;
        }

        // Several slots may take the same capture; each would otherwise save its own copy.
        if (capture.MirroredToUploads)
        {
            return;
        }

        // The flag is set before the upload starts, so a slot arriving mid-upload skips it. It
        // stays set after a failure, so that capture is not tried again.
        capture.MirroredToUploads = true;

        try
        {
            await Client.CreateUploadAsync(
                capture.Bytes,
                capture.FileName ?? "rhino-capture.png",
                "image/png",
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("MelvoVo: saving the capture to Uploads failed. " + ex.Message);
        }
    }

    /// <summary>
    /// The selected account's name, or null when signed out or when the selection matches no account.
    /// </summary>
    public string? SelectedAccountName()
    {
        if (!IsSignedIn)
        {
            return null;
        }

        var selected = Rd.SelectedAccountId;
        return BillingTargets().FirstOrDefault(account => string.Equals(account.Id, selected, StringComparison.Ordinal))?.DisplayName;
    }

    /// <summary>
    /// Every billing target the plugin recognises, personal first and then by name.
    /// </summary>
    public IReadOnlyList<AccountSnapshot> BillingTargets()
    {
        // The personal account sorts first, then the rest by display name, ignoring case under the
        // current culture.
        return Rd.Accounts
            .OrderBy(a => a.IsPersonal ? 0 : 1)
            .ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
