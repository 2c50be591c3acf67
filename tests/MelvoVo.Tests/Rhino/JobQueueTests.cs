/*
 * Checks the job queue's handling of a run the server refuses because its fields hash is out of
 * date. The request is sent with a made-up hash. The queue must resubmit it and finish, and
 * afterwards the request must hold the tool's current hash.
 */
using LormeTor.Jobs;
using LormeTor.UI;
using MelvoVo.Tests.TestSupport;
using Xunit;

namespace MelvoVo.Tests.RhinoSide;

/// <summary>The job queue's own branch for a run the server refuses as sent against outdated fields.</summary>
public class JobQueueTests
{
    [Fact]
    public async Task A_run_sent_with_an_outdated_fields_hash_is_resubmitted_with_the_fresh_one_and_finishes()
    {
        using var host = new TestHost();
        await host.SignInWithCommandAsync();
        // "outdated-hash" cannot match the tool's real fields hash, so the first submission is
        // refused.
        var request = new GenerationRequest("tool_concept", "Concept from Prompt", "outdated-hash",
            new Dictionary<string, object> { ["prompt"] = "a desk lamp" }, null, 1);

        var job = PanelSession.Shared.Jobs.Submit(request);
        try
        {
            Ui.WaitUntil(() => job.IsTerminal, "the run to finish");
            Assert.True(job.State == JobState.Succeeded, job.Message);
            // The request object itself now carries the hash the API reports for the tool.
            Assert.Equal((await PanelSession.Shared.Client.GetToolAsync("tool_concept")).ToolFieldsHash, request.ToolFieldsHash);
        }
        finally { PanelSession.Shared.Jobs.Remove(job); }
    }
}
