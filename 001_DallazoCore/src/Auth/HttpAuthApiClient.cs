using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Auth
{
    /// <summary>
    /// Production HTTP client for the cloud endpoints: <c>/oauth/token</c>,
    /// <c>/oauth/refresh</c>, <c>/oauth/revoke</c>, <c>/api/heartbeat</c>. The base URL comes from
    /// <see cref="CloudConfig"/>, transport-level failures are caught and logged here
    /// (so callers don't each re-implement retry-or-not), and the response models are deserialized
    /// tolerantly so a missing extra field does not fail otherwise-good calls.
    /// </summary>
    /// <remarks>
    /// Non-2xx responses are folded into the same "return null / Unreachable" path as transport
    /// errors — these methods report success with a non-null result or failure with null, not
    /// distinguish cloud-side rejection from network unavailability. The exception is
    /// <see cref="RefreshResult"/>, whose Rejected case signals that the cloud refused the
    /// refresh token.
    /// </remarks>
    internal sealed class HttpAuthApiClient : IAuthApiClient, IDisposable
    {
        private readonly HttpClient _http;
        private readonly ILogger<HttpAuthApiClient> _logger;
        /// <summary>
        /// This is true only for the public constructor. An HttpClient passed in by the caller is
        /// never disposed here.
        /// </summary>
        private readonly bool _ownsClient;

        /// <summary>
        /// Build the client with a default-configured <see cref="HttpClient"/>. Timeout is
        /// 10 s so the desktop never stalls waiting for the cloud. Tests should use the internal
        /// constructor that takes a custom <see cref="HttpClient"/>.
        /// </summary>
        public HttpAuthApiClient(ILogger<HttpAuthApiClient> logger)
            : this(CreateDefaultHttpClient(), logger, ownsClient: true)
        {
        }

        internal HttpAuthApiClient(HttpClient http, ILogger<HttpAuthApiClient> logger, bool ownsClient = false)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ownsClient = ownsClient;
        }

        private static HttpClient CreateDefaultHttpClient()
        {
            // The 10 s timeout covers each whole request, so a stalled cloud call surfaces as an
            // exception, which the catch blocks below turn into null or Unreachable.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Dallazo-Desktop/1.0");
            return http;
        }

        /// <inheritdoc />
        public async Task<TokenExchangeResponse?> ExchangeCodeAsync(
            string code,
            string codeVerifier,
            string fingerprint,
            CancellationToken cancellationToken = default)
        {
            // The anonymous-type property names become the JSON keys, so renaming them changes the
            // wire format.
            var body = new { code, code_verifier = codeVerifier, fingerprint };
            var json = await PostJsonAsync("/oauth/token", body, cancellationToken).ConfigureAwait(false);
            // Null covers a transport error, a non-2xx status, an unreadable body and missing or
            // invalid token fields alike.
            return json is null ? null : ParseTokenResponse(json);
        }

        /// <inheritdoc />
        public async Task<RefreshResult> RefreshAsync(
            string refreshToken,
            string fingerprint,
            CancellationToken cancellationToken = default)
        {
            try
            {
                using var content = JsonContent.Create(new { refresh_token = refreshToken, fingerprint });
                // Refresh does not go through PostJsonAsync because it needs the status code to
                // tell rejection apart from unavailability.
                using var response = await _http.PostAsync(CloudConfig.BaseUrl + "/oauth/refresh", content, cancellationToken).ConfigureAwait(false);
                var status = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    var json = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                    if (json is null)
                    {
                        // A 2xx response with an unreadable body is reported as Unreachable, not
                        // Rejected, so the caller does not treat the refresh token as invalid.
                        return RefreshResult.Unreachable;
                    }

                    var parsed = ParseTokenResponse(json);
                    return parsed is null ? RefreshResult.Unreachable : RefreshResult.OfSuccess(parsed);
                }

                // For example, 401 gives Rejected, while 500 or 503 falls through to Unreachable,
                // as does any other non-success status outside 4xx.
                if (status is >= 400 and < 500)
                {
                    // 4xx from refresh is the cloud definitively saying the token is no longer valid.
                    _logger.LogDebug("Refresh rejected with {Status}", status);
                    return RefreshResult.Rejected;
                }

                _logger.LogDebug("Refresh server error {Status}; treating as unreachable", status);
                return RefreshResult.Unreachable;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation is rethrown so that a caller's cancel is not reported as
                // Unreachable. This catch must stay above the general one.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Refresh request failed transport-level");
                return RefreshResult.Unreachable;
            }
        }

        /// <inheritdoc />
        public async Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            try
            {
                using var content = JsonContent.Create(new { refresh_token = refreshToken });
                // The response status is never inspected. Only exceptions reach the log.
                using var response = await _http.PostAsync(CloudConfig.BaseUrl + "/oauth/revoke", content, cancellationToken).ConfigureAwait(false);
                // Revoke failures are silent — local sign-out completes regardless.
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Token revoke request failed");
            }
        }

        /// <inheritdoc />
        public async Task<HeartbeatResponse?> HeartbeatAsync(
            string accessToken,
            string fingerprint,
            CancellationToken cancellationToken = default)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, CloudConfig.BaseUrl + "/api/heartbeat");
                // The bearer token is set per request rather than on DefaultRequestHeaders,
                // because the token varies between calls and the HttpClient may be shared.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                req.Content = JsonContent.Create(new { fingerprint });

                using var response = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Heartbeat returned {Status}", (int)response.StatusCode);
                    return null;
                }

                var json = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                if (json is null)
                {
                    return null;
                }

                // A missing, null or unknown "tier" value yields Free. A non-string value throws
                // and ends up as null through the catch.
                return new HeartbeatResponse(ParseTier(json["tier"]?.GetValue<string>()));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Heartbeat request failed");
                return null;
            }
        }

        private async Task<JsonNode?> PostJsonAsync(string path, object body, CancellationToken cancellationToken)
        {
            try
            {
                using var content = JsonContent.Create(body);
                using var response = await _http.PostAsync(CloudConfig.BaseUrl + path, content, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("POST {Path} returned {Status}", path, (int)response.StatusCode);
                    return null;
                }

                return await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "POST {Path} failed", path);
                return null;
            }
        }

        private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                // Besides malformed input, a literal JSON null body also parses to null here.
                return await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Every failure, cancellation included, becomes null, so callers cannot tell a bad
                // body from a cancelled read.
                return null;
            }
        }

        private static TokenExchangeResponse? ParseTokenResponse(JsonNode node)
        {
            try
            {
                var accessToken = node["access_token"]?.GetValue<string>();
                var refreshToken = node["refresh_token"]?.GetValue<string>();
                // Both tokens are required. A missing or empty one fails the whole parse.
                if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
                {
                    return null;
                }

                var accessExpiry = node["access_token_expires_at"]?.GetValue<string>();
                // The access-token expiry is mandatory, and an unparseable value fails the parse.
                if (string.IsNullOrEmpty(accessExpiry) || !DateTimeOffset.TryParse(accessExpiry, out var accessParsed))
                {
                    return null;
                }

                DateTimeOffset? refreshParsed = null;
                var refreshExpiry = node["refresh_token_expires_at"]?.GetValue<string>();
                // The refresh-token expiry is optional. A missing or unparseable value leaves it
                // null instead of failing.
                if (!string.IsNullOrEmpty(refreshExpiry) && DateTimeOffset.TryParse(refreshExpiry, out var refreshOffset))
                {
                    refreshParsed = refreshOffset;
                }

                // The account fields default to an empty string, not null.
                var accountId = node["account_id"]?.GetValue<string>() ?? string.Empty;
                var accountEmail = node["account_email"]?.GetValue<string>() ?? string.Empty;
                var tier = ParseTier(node["tier"]?.GetValue<string>());

                return new TokenExchangeResponse(
                    AccessToken: accessToken,
                    RefreshToken: refreshToken,
                    AccessTokenExpiresAt: accessParsed,
                    RefreshTokenExpiresAt: refreshParsed,
                    AccountId: accountId,
                    AccountEmail: accountEmail,
                    Tier: tier);
            }
            catch
            {
                // GetValue<string> throws when a field holds a non-string JSON value such as a
                // number. This turns that case into null.
                return null;
            }
        }

        /// <summary>
        /// Only "pro", in any letter case, maps to Pro. Null, an empty string or any other value
        /// maps to Free, and so does every answer while <see cref="CloudConfig.IsOverridden"/>:
        /// a server that the variable points at grants no tier.
        /// </summary>
        private static Tier ParseTier(string? value) =>
            !CloudConfig.IsOverridden && string.Equals(value, "pro", StringComparison.OrdinalIgnoreCase) ? Tier.Pro : Tier.Free;

        /// <summary>Dispose the underlying <see cref="HttpClient"/> when this client owns it.</summary>
        public void Dispose()
        {
            if (_ownsClient)
            {
                _http.Dispose();
            }
        }
    }
}
