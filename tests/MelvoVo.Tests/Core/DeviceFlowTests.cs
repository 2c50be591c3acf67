/*
 * Tests DeviceFlow without a server by plugging scripted handlers into HttpClient. ScriptedHandler
 * answers requests in order from a queue of status/body pairs and records each request's URL and
 * elapsed time. Tests use these records to check two things: which FailureCode each reply maps to,
 * and how long PollAsync waits between polls. CapturingHandler exposes the request StartAsync
 * sends so its JSON body can be checked. The intent test calls the static VerificationUrlForIntent
 * with no HTTP at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelvoVo.PluginCore.Auth;
using Xunit;

namespace MelvoVo.Tests.Core
{
    public class DeviceFlowTests
    {
        /// <summary>Answers each request with the next scripted reply and notes when it came.</summary>
        private sealed class ScriptedHandler : HttpMessageHandler
        {
            /// <summary>
            /// Dequeue throws when more requests arrive than replies were scripted, so an
            /// unexpected extra poll fails the test.
            /// </summary>
            private readonly Queue<(int Status, string Body)> _replies;
            /// <summary>
            /// The watch starts when the handler is built, so tests only compare differences
            /// between recorded times and never the absolute values.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            public List<TimeSpan> Times { get; } = new List<TimeSpan>();
            public List<Uri> Urls { get; } = new List<Uri>();

            public ScriptedHandler(params (int, string)[] replies) => _replies = new Queue<(int, string)>(replies);

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Times.Add(_clock.Elapsed);
                Urls.Add(request.RequestUri);
                var (status, body) = _replies.Dequeue();
                return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                });
            }
        }

        /// <summary>
        /// Sent with status 428; PollAsync treats it as "keep waiting" and polls again after the
        /// interval.
        /// </summary>
        private const string Pending = "{\"error\":{\"code\":\"AUTHORIZATION_PENDING\"}}";
        /// <summary>
        /// A 200 reply with a non-empty refresh token and a device id, which PollAsync returns as
        /// its result.
        /// </summary>
        private const string Approved = "{\"tokens\":{\"id_token\":\"id\",\"refresh_token\":\"refresh\",\"expires_at\":1},\"device_id\":\"dev\"}";

        /// <summary>
        /// The base URL ends in a slash, and the URL asserted below shows the poll path
        /// "auth/device/poll" appended beneath "/v2/".
        /// </summary>
        private static DeviceFlow Flow(ScriptedHandler handler) => new DeviceFlow(new HttpClient(handler), "http://api.test/v2/", "RhinoPlugin");

        /// <summary>
        /// Each row scripts one reply, because that first reply already ends the poll. The last row
        /// shows that a 200 without a usable refresh token still fails.
        /// </summary>
        [Theory]
        [InlineData(410, "{}", DeviceFlowException.FailureCode.Expired)]
        [InlineData(404, "{}", DeviceFlowException.FailureCode.NotFound)]
        [InlineData(400, "{\"error\":{\"code\":\"BAD_CODE\"}}", DeviceFlowException.FailureCode.Unknown)]
        [InlineData(500, "oops", DeviceFlowException.FailureCode.Unknown)]
        [InlineData(200, "{\"tokens\":{\"refresh_token\":\"\"}}", DeviceFlowException.FailureCode.Unknown)] // approved without tokens
        public async Task Poll_fails_with_the_matching_code(int status, string body, DeviceFlowException.FailureCode code)
        {
            var handler = new ScriptedHandler((status, body));
            // The device code contains a space so the asserted URL proves it is percent-encoded as
            // a query value. The arguments 1 and 30 are the poll interval and the deadline in
            // seconds.
            var ex = await Assert.ThrowsAsync<DeviceFlowException>(() => Flow(handler).PollAsync("dc 1", 1, 30, CancellationToken.None));
            Assert.Equal(code, ex.Code);
            Assert.Equal("http://api.test/v2/auth/device/poll?device_code=dc%201", handler.Urls[0].AbsoluteUri);
        }

        [Fact]
        public async Task Slow_down_doubles_the_interval_then_succeeds()
        {
            // The 428 pending reply keeps the 1 s interval, and slow_down doubles it to 2 s before
            // the third poll, which approves.
            var handler = new ScriptedHandler(
                (428, Pending),
                (400, "{\"error\":{\"code\":\"slow_down\"}}"),
                (200, Approved));
            var result = await Flow(handler).PollAsync("dc", 1, 30, CancellationToken.None);

            Assert.Equal("refresh", result.Tokens.RefreshToken);
            Assert.Equal("dev", result.DeviceId);
            var pendingWait = handler.Times[1] - handler.Times[0];
            var slowDownWait = handler.Times[2] - handler.Times[1];
            // The ranges leave room for timer and scheduler slack around the expected waits of
            // about 1 s after pending and about 2 s after slow_down.
            Assert.InRange(pendingWait.TotalSeconds, 0.9, 1.8);
            Assert.InRange(slowDownWait.TotalSeconds, 1.9, 3.5);
        }

        [Fact]
        public async Task Poll_times_out_when_the_next_wait_passes_the_deadline()
        {
            var handler = new ScriptedHandler((428, Pending));
            // With a 5 s interval and a 2 s deadline, the next wait would pass the deadline, so
            // PollAsync throws Timeout after one request instead of sleeping. Assert.Single
            // confirms no second poll went out.
            var ex = await Assert.ThrowsAsync<DeviceFlowException>(() => Flow(handler).PollAsync("dc", 5, 2, CancellationToken.None));
            Assert.Equal(DeviceFlowException.FailureCode.Timeout, ex.Code);
            Assert.Single(handler.Times);
        }

        [Fact]
        public async Task Start_posts_the_plugin_kind_and_rejects_an_empty_code()
        {
            string sent = null;
            // The body is captured before the reply is read. The reply's empty device_code is what
            // StartAsync rejects with FailureCode.Unknown.
            var handler = new CapturingHandler(async req => sent = await req.Content.ReadAsStringAsync());
            var ex = await Assert.ThrowsAsync<DeviceFlowException>(() =>
                new DeviceFlow(new HttpClient(handler), "http://api.test", "RhinoPlugin").StartAsync(CancellationToken.None));
            Assert.Equal(DeviceFlowException.FailureCode.Unknown, ex.Code);
            Assert.Contains("\"plugin_kind\":\"RhinoPlugin\"", sent);
        }

        /// <summary>
        /// The intent is joined with "&amp;" when the URL already has a query and with "?"
        /// otherwise; SignIn leaves the URL unchanged.
        /// </summary>
        [Theory]
        [InlineData("https://app/device?code=1", SignInIntent.SignUp, "https://app/device?code=1&intent=signup")]
        [InlineData("https://app/device", SignInIntent.SignUp, "https://app/device?intent=signup")]
        [InlineData("https://app/device", SignInIntent.SignIn, "https://app/device")]
        public void Verification_url_carries_the_sign_up_intent(string url, SignInIntent intent, string expected)
        {
            Assert.Equal(expected, DeviceFlow.VerificationUrlForIntent(url, intent));
        }

        private sealed class CapturingHandler : HttpMessageHandler
        {
            /// <summary>
            /// Awaited before the fixed reply is built, so the request content can still be read
            /// inside it.
            /// </summary>
            private readonly Func<HttpRequestMessage, Task> _seen;
            public CapturingHandler(Func<HttpRequestMessage, Task> seen) => _seen = seen;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                await _seen(request);
                // Every request gets 200 with an empty device_code, which is the case the start
                // test expects to fail.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"device_code\":\"\"}") };
            }
        }
    }
}
