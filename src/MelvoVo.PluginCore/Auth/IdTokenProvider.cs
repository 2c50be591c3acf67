/*
 * Keeps a short-lived id token cached and exchanges the long-lived refresh token for a new one
 * when the cache is empty or near expiry. GetAsync checks the cache without locking, then checks
 * it again under a single-slot semaphore. That way only one refresh runs at a time, and callers
 * that were waiting reuse its result. When the server returns a different refresh token, the
 * stored one is replaced and the optional callback receives it so the caller can persist it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelvoVo.PluginCore.Compatibility;

namespace MelvoVo.PluginCore.Auth
{
    /// <summary>Coalesces concurrent id lookups and refreshes when the cached token is near expiry.</summary>
    public sealed class IdTokenProvider
    {
        /// <summary>
        /// A token counts as stale 30 seconds before its stated expiry, so a token with 20 seconds
        /// left is already refreshed.
        /// </summary>
        private static readonly TimeSpan ExpirySafetyMargin = TimeSpan.FromSeconds(30);

        private readonly HttpClient _http;
        private readonly string _apiBaseUrl;
        private readonly Action<string>? _onRefreshTokenRotated;
        /// <summary>
        /// Serializes RefreshAsync. The token fields are written only while this is held, but the
        /// fast path in GetAsync reads them without it.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        private string _refreshToken;
        private string? _idToken;
        private DateTimeOffset _expiresAt;

        /// <param name="initialIdToken">Optional id token to seed the cache. Leave null when only a refresh token exists so the first use performs a refresh.</param>
        /// <param name="initialExpiresAtUnixSeconds">Unix seconds; 0 = unknown (the first use refreshes).</param>
        public IdTokenProvider(
            HttpClient http,
            string apiBaseUrl,
            string refreshToken,
            Action<string>? onRefreshTokenRotated = null,
            string? initialIdToken = null,
            long initialExpiresAtUnixSeconds = 0)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _apiBaseUrl = !string.IsNullOrWhiteSpace(apiBaseUrl)
                ? apiBaseUrl.TrimEnd('/')
                : throw new ArgumentNullException(nameof(apiBaseUrl));
            _refreshToken = refreshToken ?? throw new ArgumentNullException(nameof(refreshToken));
            _onRefreshTokenRotated = onRefreshTokenRotated;
            _idToken = string.IsNullOrWhiteSpace(initialIdToken) ? null : initialIdToken;
            // Unknown expiry maps to MinValue, so the first GetAsync refreshes even when an id
            // token was seeded.
            _expiresAt = initialExpiresAtUnixSeconds > 0
                ? DateTimeOffset.FromUnixTimeSeconds(initialExpiresAtUnixSeconds)
                : DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Reflects rotation, so it returns the latest refresh token received rather than the
        /// constructor argument.
        /// </summary>
        public string RefreshToken => _refreshToken;

        public async Task<string?> GetAsync(CancellationToken ct)
        {
            if (IsCachedTokenValid())
                return _idToken;

            await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A caller that waited while another refreshed finds the new token here and
                // returns without a second request.
                if (IsCachedTokenValid())
                    return _idToken;

                // Refresh failures propagate to the caller; the cache stays unchanged and the
                // finally block still releases the lock.
                await RefreshAsync(ct).ConfigureAwait(false);
                return _idToken;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private bool IsCachedTokenValid()
        {
            return !string.IsNullOrEmpty(_idToken) && DateTimeOffset.UtcNow < _expiresAt - ExpirySafetyMargin;
        }

        private async Task RefreshAsync(CancellationToken ct)
        {
            var url = _apiBaseUrl + "/auth/token/refresh";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["refresh_token"] = _refreshToken,
                    }),
                    Encoding.UTF8,
                    "application/json"),
            };
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await NetFxCompat.ReadAsStringAsync(resp.Content, ct).ConfigureAwait(false);
            // A non-success status throws with the status code and body, before any JSON parsing.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Token refresh failed: HTTP {(int)resp.StatusCode}: {body}");

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var newId = root.TryGetProperty("id_token", out var idEl) ? idEl.GetString() : null;
            var newRefresh = root.TryGetProperty("refresh_token", out var rtEl) ? rtEl.GetString() : null;
            // The fallback is one hour from now when expires_at is missing, unparsable or not
            // positive.
            var expiresAt = DateTimeOffset.UtcNow.AddSeconds(3600);
            if (root.TryGetProperty("expires_at", out var expEl))
            {
                // Accepts a JSON number or a numeric string. For example, 42 and "42" both give
                // Unix second 42, while 42.5 or 0 keeps the one-hour fallback.
                var raw = expEl.ValueKind == JsonValueKind.String ? expEl.GetString() : expEl.GetRawText();
                if (long.TryParse(raw, out var unix) && unix > 0)
                    expiresAt = DateTimeOffset.FromUnixTimeSeconds(unix);
            }

            // This check runs before any field is assigned, so a response without id_token leaves
            // the old cache and refresh token untouched.
            if (string.IsNullOrWhiteSpace(newId))
                throw new InvalidOperationException("Token refresh returned no id_token.");

            _idToken = newId;
            _expiresAt = expiresAt;
            // Rotation happens only when the new refresh token is non-blank and different. The
            // callback runs after the field update, while the refresh lock is still held.
            if (!string.IsNullOrWhiteSpace(newRefresh) && newRefresh != _refreshToken)
            {
                _refreshToken = newRefresh!;
                _onRefreshTokenRotated?.Invoke(_refreshToken);
            }
        }
    }
}
