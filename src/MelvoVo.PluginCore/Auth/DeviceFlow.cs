/*
 * Runs a device-code sign-in against the auth API. StartAsync posts the plugin kind to get a
 * device code, and VerificationUrlForIntent can tag the verification URL for sign-up. PollAsync
 * then queries the poll endpoint at a growing interval until tokens arrive or the flow fails.
 * Failures surface as DeviceFlowException, whose FailureCode lets callers tell an expired or
 * unknown code, which needs a restart, apart from timeout, cancellation and other errors. Both
 * calls share the injected HttpClient and the trimmed base URL.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelvoVo.PluginCore.Compatibility;
using MelvoVo.PluginCore.Helpers;

namespace MelvoVo.PluginCore.Auth
{
    public sealed class DeviceFlowException : Exception
    {
        public FailureCode Code { get; }

        public DeviceFlowException(FailureCode code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Unknown covers HTTP errors, unexpected statuses and responses that lack the required
        /// code or tokens.
        /// </summary>
        public enum FailureCode
        {
            Expired,
            NotFound,
            Timeout,
            Canceled,
            Unknown,
        }
    }

    public sealed class DeviceFlow
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly string _pluginKind;

        public DeviceFlow(HttpClient http, string baseUrl, string pluginKind)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            // Trailing slashes are trimmed so the "/auth/..." paths appended later never produce a
            // double slash; a null base URL becomes an empty string.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _pluginKind = pluginKind ?? throw new ArgumentNullException(nameof(pluginKind));
        }

        public static string VerificationUrlForIntent(string? verificationUrl, SignInIntent intent)
        {
            // Only a sign-up intent with a non-blank URL changes anything; every other input, null
            // included, is returned unchanged.
            if (intent != SignInIntent.SignUp || string.IsNullOrWhiteSpace(verificationUrl))
                return verificationUrl!;
            // The flag is appended with the right separator, e.g. "/verify" becomes
            // "/verify?intent=signup" and "/verify?c=1" becomes "/verify?c=1&intent=signup".
            var joiner = verificationUrl!.IndexOf('?') >= 0 ? "&" : "?";
            return verificationUrl + joiner + "intent=signup";
        }

        public async Task<DeviceCodeStart> StartAsync(CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/device/start");
            var body = JsonSerializer.Serialize(new DeviceStartRequest(_pluginKind), JsonSettings.Api);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check so a failure message can include what the
            // server sent.
            var raw = await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                throw new DeviceFlowException(DeviceFlowException.FailureCode.Unknown,
                    $"device/start failed: HTTP {(int)resp.StatusCode}: {raw}");

            var start = JsonSerializer.Deserialize<DeviceCodeStart>(raw, JsonSettings.Api);
            // A success status without a usable device code is treated as a failure instead of
            // returning an object that PollAsync could not use.
            if (start == null || string.IsNullOrWhiteSpace(start.DeviceCode))
                throw new DeviceFlowException(DeviceFlowException.FailureCode.Unknown,
                    "device/start returned an empty device code.");
            return start;
        }

        public async Task<DeviceCodePollResult> PollAsync(string deviceCode, int intervalSec, int timeoutSec, CancellationToken ct)
        {
            var url = _baseUrl + "/auth/device/poll?device_code=" + Uri.EscapeDataString(deviceCode);
            // The interval is clamped to at least one second, so a zero or negative hint cannot
            // make the loop spin. timeoutSec is not clamped: zero or less makes the first
            // non-final response end in Timeout.
            var interval = Math.Max(1, intervalSec);
            var deadline = DateTimeOffset.UtcNow.AddSeconds(timeoutSec);

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);

                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    var body = await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false);
                    var result = JsonSerializer.Deserialize<DeviceCodePollResult>(body, JsonSettings.Api);
                    // An OK response still fails unless it carries a non-blank refresh token.
                    if (result == null || string.IsNullOrWhiteSpace(result.Tokens.RefreshToken))
                        throw new DeviceFlowException(DeviceFlowException.FailureCode.Unknown, "device/poll completed without tokens.");
                    return result;
                }

                // 410 and 404 map to distinct codes, but both require starting over with
                // StartAsync.
                if (resp.StatusCode == HttpStatusCode.Gone)
                    throw new DeviceFlowException(DeviceFlowException.FailureCode.Expired, "Device code expired. Restart the sign-in flow.");

                if (resp.StatusCode == HttpStatusCode.NotFound)
                    throw new DeviceFlowException(DeviceFlowException.FailureCode.NotFound, "Device code not found. Restart the sign-in flow.");

                if (resp.StatusCode == HttpStatusCode.BadRequest)
                {
                    var body = await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false);
                    // Each slow-down response doubles the wait for all remaining polls, e.g. 5 s,
                    // then 10 s, then 20 s.
                    if (IsSlowDown(body))
                    {
                        interval *= 2;
                    }
                    else
                    {
                        throw new DeviceFlowException(DeviceFlowException.FailureCode.Unknown,
                            $"device/poll failed: HTTP 400: {body}");
                    }
                }
                else if (resp.StatusCode != (HttpStatusCode)428)
                {
                    var body = await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false);
                    throw new DeviceFlowException(DeviceFlowException.FailureCode.Unknown,
                        $"device/poll unexpected status {(int)resp.StatusCode}: {body}");
                }

                // The deadline is checked before sleeping, so the loop stops rather than sleeping
                // past it. Example: with timeoutSec 12 and interval 5, polls run at about 0, 5 and
                // 10 seconds. After the third poll, 10+5 > 12, so it throws Timeout.
                if (DateTimeOffset.UtcNow.AddSeconds(interval) > deadline)
                    throw new DeviceFlowException(DeviceFlowException.FailureCode.Timeout, "Device flow timed out.");

                // Only cancellation during this wait becomes Canceled; cancellation seen at the
                // top of the loop or during the request propagates as OperationCanceledException.
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw new DeviceFlowException(DeviceFlowException.FailureCode.Canceled, "Sign-in canceled.");
                }
            }
        }

        /// <summary>
        /// Recognizes a body of the form {"error":{"code":"SLOW_DOWN"}}, in any letter case.
        /// Non-JSON, other shapes and a non-string code all end in false, so the 400 is reported as
        /// a failure.
        /// </summary>
        private static bool IsSlowDown(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("error", out var err)
                       && err.ValueKind == JsonValueKind.Object
                       && err.TryGetProperty("code", out var code)
                       && string.Equals(code.GetString(), "SLOW_DOWN", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
