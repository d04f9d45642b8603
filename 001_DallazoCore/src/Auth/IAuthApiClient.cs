/*
 * Wraps auth calls: a code exchange with a verifier, refresh and revoke by refresh token, and a
 * heartbeat by access token. Every call except RevokeAsync sends a fingerprint and returns a
 * nullable result.
 */
namespace Dallazo.Core.Auth;

internal interface IAuthApiClient
{
    Task<TokenExchangeResponse?> ExchangeCodeAsync(string code, string codeVerifier, string fingerprint, CancellationToken cancellationToken = default);

    Task<RefreshResult?> RefreshAsync(string refreshToken, string fingerprint, CancellationToken cancellationToken = default);

    Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default);

    Task<HeartbeatResponse?> HeartbeatAsync(string accessToken, string fingerprint, CancellationToken cancellationToken = default);
}

internal enum RefreshOutcome
{
    Success,
    Rejected,
    Unreachable,
}
