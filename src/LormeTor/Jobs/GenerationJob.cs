using System;
using System.Collections.Generic;
using System.Threading;
using Eto.Drawing;

namespace LormeTor.Jobs
{
    /// <summary>
    /// One provider run, alive from the moment it is queued until its outcome has been applied.
    /// </summary>
    internal sealed class GenerationJob
    {
        /// <summary>
        /// Cancelled only through StopWatching. The catch there lets a source that has already been
        /// disposed pass without an exception.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public GenerationJob(string toolId, string toolName, Bitmap inputPreview)
        {
            ToolId = toolId;
            ToolName = toolName;
            InputPreview = inputPreview;
            // Taken when the job is constructed, which is when it is queued. Elapsed therefore
            // counts the time spent waiting in the queue as well.
            StartedUtc = DateTime.UtcNow;
        }

        public string ToolId { get; }

        /// <summary>Shown on the job, so a job still on screen after the user moved to another tool reads correctly.</summary>
        public string ToolName { get; }

        public Bitmap? InputPreview { get; }

        public DateTime StartedUtc { get; }

        /// <summary>Present while the provider is still working on it.</summary>
        public string? RequestId { get; set; }

        /// <summary>Which account owns the run.</summary>
        public string? AccountId { get; set; }

        /// <summary>
        /// True when this run came out of the panel rather than a Grasshopper component.
        /// </summary>
        public bool FromPanel { get; set; }

        public JobState State { get; set; }

        public string Message { get; set; } = string.Empty;

        public string? BlockCode { get; set; }

        /// <summary>Seconds, when the provider has given an estimate for it.</summary>
        public int? EstimatedSeconds { get; set; }

        public long? TokensCharged { get; set; }

        /// <summary>Thumbnails derived after the files are downloaded, in the same order as the results.</summary>
        public List<Bitmap> Thumbnails { get; } = new List<Bitmap>();


        /// <summary>Every output the run produced.</summary>
        public IReadOnlyList<MelvoVo.PluginCore.Api.GenerationOutput> Outputs { get; set; } = new List<MelvoVo.PluginCore.Api.GenerationOutput>();

        /// <summary>
        /// The settings that produced this output, for the panel's settings column ("Copy settings").
        /// </summary>
        public IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> Settings { get; set; }
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

        public int OutputCount
        {
            get { return Outputs.Count; }
        }

        public MelvoVo.PluginCore.Api.MediaKind OutputKind(int index)
        {
            // An out-of-range index falls back to Image instead of throwing. With no outputs set,
            // every index reports Image.
            return index < 0 || index >= Outputs.Count ? MelvoVo.PluginCore.Api.MediaKind.Image : Outputs[index].Kind;
        }

        /// <summary>The request captured as the job was queued.</summary>
        public object? Request { get; set; }

        /// <summary>
        /// The parameter state captured as the job was queued.
        /// </summary>
        public object? FormState { get; set; }

        public CancellationToken Token
        {
            get { return _cancellation.Token; }
        }

        public bool IsTerminal
        {
            // These three are the only terminal states. StopWatching relies on this set, so a
            // finished job keeps its real outcome instead of turning into Cancelled.
            get { return State == JobState.Succeeded || State == JobState.Failed || State == JobState.Cancelled; }
        }

        public TimeSpan Elapsed
        {
            // Keeps growing after the job reaches a terminal state, because nothing stops the
            // clock.
            get { return DateTime.UtcNow - StartedUtc; }
        }

        /// <summary>
        /// Stops waiting on a job that has not finished: marks it cancelled and cancels its token.
        /// Does nothing once the job has reached a terminal state.
        /// </summary>
        public void StopWatching()
        {
            if (IsTerminal)
            {
                return;
            }

            // State is set before Cancel because Cancel runs token callbacks synchronously. Those
            // callbacks should already see Cancelled.
            State = JobState.Cancelled;
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
