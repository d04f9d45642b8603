namespace Dallazo.Core.Models;

/// <summary>
/// One session on the comparison canvas. SessionId identifies the
/// underlying run; StartedAt gives its position in time.
/// </summary>
public sealed record SessionComparisonPoint(
    Guid SessionId,
    string DisplayName,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    double DurationSeconds);
