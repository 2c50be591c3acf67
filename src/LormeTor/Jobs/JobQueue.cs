/*
 * Runs each generation as a task that is started but not awaited. The task submits the request,
 * retries once if the server reports a stale field set, then polls until the run succeeds or ends.
 * The job list is guarded by a lock, and JobChanged is raised outside the lock at each step.
 * Because the awaits use ConfigureAwait(false), handlers can run on a thread-pool thread rather
 * than Rhino's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Rhino;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;

namespace LormeTor.Jobs;

/// This runs generations concurrently without blocking Rhino's UI thread:
/// each job is a task off the panel's thread, and the panel renders the list
/// whenever a job changes state.
internal sealed class JobQueue
{
    private readonly RdApiClient _client;
    private const int MaxConcurrent = 10;
    private const int ThumbnailMaxEdge = 320;
    private readonly List<GenerationJob> _jobs = new();
    private readonly object _lock = new();

    public JobQueue(RdApiClient client)
    {
        _client = client;
    }

    /// Fires whenever a job is added, changes state, or finishes.
    public event EventHandler<GenerationJob> JobChanged;

    public IReadOnlyList<GenerationJob> Jobs
    {
        // Returns a copy, so callers can enumerate it while jobs are added or removed.
        get { lock (_lock) return _jobs.ToList(); }
    }

    /// Jobs still in flight. The slot count is driven off this, not the list.
    public int RunningCount
    {
        get { lock (_lock) return _jobs.Count(j => !j.IsTerminal); }
    }

    /// <summary>
    /// Submit does not check this itself; with ten jobs that have not finished it is true.
    /// </summary>
    public bool AtCapacity => RunningCount >= MaxConcurrent;

    /// Remote refresh used when the server reports stale client metadata.
    public Func<string, System.Threading.CancellationToken, Task<string>> ToolFieldsHashRefresher { get; set; }

    /// <summary>
    /// Removing a job does not stop its task, which can still raise JobChanged for a job no longer
    /// listed.
    /// </summary>
    public void Remove(GenerationJob job)
    {
        lock (_lock) _jobs.Remove(job);
        JobChanged?.Invoke(this, job);
    }

    /// The job keeps the account it was billed to, so polling asks on its behalf.
    public GenerationJob Submit(GenerationRequest request)
    {
        // The account is taken at submit time and passed to every poll, so switching accounts
        // later does not affect this job.
        var job = new GenerationJob(request.ToolId, request.ToolName, request.InputPreview)
        {
            Request = request,
            FromPanel = request.FromPanel,
            AccountId = RdSession.Instance.SelectedAccountId,
        };
        lock (_lock) _jobs.Add(job);
        JobChanged?.Invoke(this, job);
        _ = RunAsync(request, job);
        return job;
    }

    private async Task RunAsync(GenerationRequest request, GenerationJob job)
    {
        try
        {
            var accepted = await SubmitWithSchemaRetryAsync(request, job.Token).ConfigureAwait(false);
            job.RequestId = accepted.RequestId;
            job.EstimatedSeconds = accepted.EstimatedSeconds;
            job.State = JobState.Running;
            JobChanged?.Invoke(this, job);

            // The job is marked Running before this check, so a reply with no id shows Running
            // briefly and then Failed.
            if (string.IsNullOrWhiteSpace(accepted.RequestId))
            {
                // Accepted without an id leaves nothing to poll for.
                // Surface that instead.
                Fail(job, "The run was accepted but came back with no request id.");
                return;
            }

            // A server value of 0 becomes 1, and no value becomes 3.
            await PollAsync(job, Math.Max(1, accepted.RetryAfterSeconds ?? 3)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled token makes Task.Delay or the client throw, and that ends up here.
            job.State = JobState.Cancelled;
            job.Message = "Cancelled.";
            JobChanged?.Invoke(this, job);
        }
        catch (ApiException ex)
        {
            var message = string.IsNullOrWhiteSpace(ex.Message)
                ? "The server rejected the run."
                : ex.Message;
            Fail(job, message, ex.Code);
        }
        catch (Exception ex)
        {
            // The full exception, including its stack, goes to the command line, while the job
            // keeps only the message.
            Fail(job, ex.Message);
            RhinoApp.WriteLine($"MelvoVo: generation failed. {ex}");
        }
    }

    private async Task<GenerateAccepted> SubmitWithSchemaRetryAsync(GenerationRequest request, System.Threading.CancellationToken ct)
    {
        try
        {
            return await SubmitOnceAsync(request, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (string.Equals(ex.Code, "TOOL_SCHEMA_STALE", StringComparison.Ordinal))
        {
            // A bare throw rethrows the original stale-schema error.
            if (ToolFieldsHashRefresher is null)
                throw;

            var refreshedHash = await ToolFieldsHashRefresher(request.ToolId, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshedHash))
                throw;

            // The new hash is stored on the request, so Retry reuses it; a second stale reply from
            // the next call is not caught here.
            request.ToolFieldsHash = refreshedHash;
            return await SubmitOnceAsync(request, ct).ConfigureAwait(false);
        }
    }

    private Task<GenerateAccepted> SubmitOnceAsync(GenerationRequest request, System.Threading.CancellationToken ct)
    {
        // Each call, the schema retry included, sends a new GUID in N format, which is 32 hex
        // digits with no hyphens.
        return _client.GenerateAsync(
            request.ToolId,
            request.ToolFieldsHash,
            request.Inputs,
            request.NumResults,
            request.Files,
            Guid.NewGuid().ToString("N"),
            ct);
    }

    private async Task PollAsync(GenerationJob job, int retryAfterSeconds)
    {
        var delay = retryAfterSeconds;
        while (!job.Token.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(delay), job.Token).ConfigureAwait(false);

            var status = await _client
                .GetGenerationAsync(job.RequestId, job.Token, job.AccountId)
                .ConfigureAwait(false);
            // The delay uses the server's value, or keeps the previous one if none is given: after
            // 3, a reply of 5 makes it 5, and then a missing value keeps it at 5.
            delay = Math.Max(1, status.RetryAfterSeconds ?? delay);

            // Thumbnails gets one entry per output, and that entry is null where no preview could
            // be made.
            if (status.IsSucceeded)
            {
                job.Outputs = status.Outputs;
                foreach (var output in status.Outputs)
                {
                    job.Thumbnails.Add(await MakePreviewAsync(output, job.Token).ConfigureAwait(false));
                }
                job.TokensCharged = status.TokensCharged;
                // Settled; the request carried an input image that is no longer needed.
                job.Request = null;
                job.State = JobState.Succeeded;
                job.Message = string.Empty;
                JobChanged?.Invoke(this, job);
                return;
            }

            if (status.IsTerminal)
            {
                Fail(job, string.IsNullOrWhiteSpace(status.Error?.Message) ? "Generation failed. No tokens were charged." : status.Error.Message + " No tokens were charged.", status.Error?.Code);
                return;
            }

            // Still running: raised on each poll so listeners can refresh.
            JobChanged?.Invoke(this, job);
        }
    }

    private async Task<Bitmap> MakePreviewAsync(GenerationOutput output, System.Threading.CancellationToken ct)
    {
        var url = output.DrawablePreviewUrl;
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            // Any failure here, cancellation included, only costs the thumbnail.
            var bytes = await _client.DownloadAsync(url, ct).ConfigureAwait(false);
            return MakeThumbnail(bytes);
        }
        catch (Exception)
        {
            // A missing preview is not worth failing a run whose file is real.
            return null;
        }
    }

    /// Scale to the tile size, so finished jobs do not hold the
    /// full-size preview.
    private static Bitmap MakeThumbnail(byte[] bytes)
    {
        try
        {
            // The image is decoded once to read its size; small images are decoded again because
            // this copy is disposed at the end of the block. For example, 1024 x 768 gives a scale
            // of 0.3125, which makes 320 x 240.
            using var full = new Bitmap(bytes);
            var longEdge = Math.Max(full.Width, full.Height);
            if (longEdge <= ThumbnailMaxEdge) return new Bitmap(bytes);

            var scale = (double)ThumbnailMaxEdge / longEdge;
            return new Bitmap(full, (int)Math.Round(full.Width * scale), (int)Math.Round(full.Height * scale), ImageInterpolation.High);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// Submits the same request again.
    public GenerationJob Retry(GenerationJob job)
    {
        // Only a job that still holds its request can be retried, which rules out succeeded jobs.
        if (job.Request is not GenerationRequest request) return null;
        // The new job goes to the end of the list and is billed to the account selected now, not
        // the one the old job used.
        Remove(job);
        var replacement = Submit(request);
        // The retry stays exactly as tunable as the job it repeats.
        replacement.Settings = job.Settings;
        replacement.FormState = job.FormState;
        return replacement;
    }

    private void Fail(GenerationJob job, string message, string blockCode = null)
    {
        job.State = JobState.Failed;
        job.Message = message;
        job.BlockCode = blockCode;
        // Jobs that failed before an id arrived are logged with "(none)".
        RhinoApp.WriteLine($"MelvoVo: {job.ToolName} failed. request_id={job.RequestId ?? "(none)"} code={blockCode ?? "(none)"} {message}");
        JobChanged?.Invoke(this, job);
    }
}
