namespace Dallazo.Core.Auth;

/// <summary>
/// The outcome of a token refresh: new tokens, a refused refresh token, or no answer.
/// </summary>
public sealed record RefreshResult
{
    private RefreshResult(RefreshOutcome outcome, TokenExchangeResponse? tokens)
    {
        Outcome = outcome;
        Tokens = tokens;
    }

    internal RefreshOutcome Outcome { get; }

    public TokenExchangeResponse? Tokens { get; }

    public bool IsSuccess => Outcome == RefreshOutcome.Success;

    public bool IsRejected => Outcome == RefreshOutcome.Rejected;

    public static RefreshResult Unreachable { get; } = new(RefreshOutcome.Unreachable, null);

    public static RefreshResult Rejected { get; } = new(RefreshOutcome.Rejected, null);

    public static RefreshResult OfSuccess(TokenExchangeResponse tokens) => new(RefreshOutcome.Success, tokens);
}
