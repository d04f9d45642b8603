namespace Dallazo.Core.Models;

/// <summary>
/// A project's long-term trend over <see cref="WindowDays"/>. TrendFired is false when the
/// window holds too few buckets to call a direction.
/// </summary>
public sealed record ProjectLongTermTrend(
    int WindowDays,
    int BucketCount,
    bool TrendFired,
    IReadOnlyList<LongTermMetricTrend> Trends,
    LongTermSpikeTrend? SpikeTrend);
