/*
 * Records for the result of a sign-in attempt and for the tokens, expiry times, fingerprint hash,
 * account details and tier kept from it.
 */
namespace Dallazo.Core.Models;

public sealed record SignInOutcome(
    SignInOutcomeKind Kind,
    StoredTokens? Tokens = null,
    string? Message = null)
{
    /// <summary>
    /// Of these three factories, only Success sets Tokens; Failed sets only Message, and Cancelled
    /// leaves both null.
    /// </summary>
    public static SignInOutcome Success(StoredTokens tokens) => new(SignInOutcomeKind.Success, tokens);
    public static SignInOutcome Cancelled() => new(SignInOutcomeKind.Cancelled);
    public static SignInOutcome Failed(string message) => new(SignInOutcomeKind.Failed, null, message);
}

public sealed record StoredTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset? RefreshTokenExpiresAt,
    string FingerprintHash,
    string? AccountId,
    string? AccountEmail,
    Tier Tier);
