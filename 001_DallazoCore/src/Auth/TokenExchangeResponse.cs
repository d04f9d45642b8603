using Dallazo.Core.Models;

namespace Dallazo.Core.Auth;

public sealed record TokenExchangeResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset? RefreshTokenExpiresAt,
    string AccountId,
    string AccountEmail,
    Tier Tier);
