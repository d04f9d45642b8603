using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// Pure computation of <see cref="LaunchStats"/> from persisted sessions. No
/// persistence knowledge — callers fetch the per-application session list and pass it in.
/// Robust statistics (median) are used throughout because launches are noisy and
/// occasionally outlier-heavy; the mean would let one anomalous launch dominate.
///
/// <para>Sessions where <c>LaunchDurationMs</c> is non-null are exactly the ones
/// the launch segmenter detected — the method is implied by the data, not gated behind a
/// separate "is this a launch session" flag (there isn't one).</para>
/// </summary>
public static class LaunchStatsCalculator
{
    public const int MinLaunchesForTrend = 6;
    public const int RecentWindow = 3;
    public const double TrendThresholdPercent = 15.0;

    /// <param name="sessions">Sessions for one application. Order doesn't matter — the
    /// calculator orders by start time itself.</param>
    public static LaunchStats Compute(IReadOnlyList<PersistedSession> sessions)
    {
        if (sessions is null || sessions.Count == 0)
        {
            return LaunchStats.Empty;
        }
        // Sessions excluded from health, and sessions with no launch duration, never count as
        // launches.
        var candidates = sessions.Where(s => !s.ExcludedFromHealth).Where(s => s.Aggregates?.LaunchDurationMs is not null).ToList();
        // Launches without a detection method are counted but left out of every statistic, so the
        // caller can report how many were set aside.
        var legacyExcludedCount = candidates.Count(s => s.Aggregates.LaunchDetectionMethod is null);
        // Chronological order matters: the trend split and the last-launch fields both read from
        // the end of this list.
        var ordered = candidates.Where(s => s.Aggregates.LaunchDetectionMethod is not null).OrderBy(s => s.StartedAt).ToList();
        if (ordered.Count == 0)
        {
            return LaunchStats.Empty with { LegacyExcludedCount = legacyExcludedCount };
        }

        // Every session left here has a non-null duration, which is what makes the null-forgiving
        // access hold.
        var durations = ordered.Select(static s => (double)s.Aggregates.LaunchDurationMs!.Value).ToList();
        var median = RobustStats.Median(durations);
        var shortest = durations.Min();
        var longest = durations.Max();

        // Each secondary median uses only the sessions that recorded that value and is null when
        // none did.
        var medianReadyMs = MedianOf<int>(ordered, static s => s.Aggregates.LaunchTimeToReadyMs);
        var medianSteadyMs = MedianOf<int>(ordered, static s => s.Aggregates.TimeToSteadyStateMs);
        var medianPeakCpu = MedianOf<double>(ordered, static s => s.Aggregates.LaunchPeakCpuPercent);
        var medianPeakMemory = MedianOf<long>(ordered, static s => s.Aggregates.LaunchPeakMemoryBytes);
        var last = ordered[^1];
        var lastMs = last.Aggregates.LaunchDurationMs is { } v ? (double?)v : null;
        // The latest launch's method, which need not be the most frequent method in the breakdown.
        var latestMethod = last.Aggregates.LaunchDetectionMethod!.Value;

        var (trend, deltaPercent) = ComputeTrend(durations);

        // Ties in count are broken by method so the breakdown order is stable.
        var breakdown = ordered
            .GroupBy(static s => s.Aggregates.LaunchDetectionMethod!.Value)
            .Select(static g => new LaunchMethodCount(g.Key, g.Count()))
            .OrderByDescending(static m => m.Count)
            .ThenBy(static m => m.Method)
            .ToList();

        return new LaunchStats(
            HasData: true,
            LaunchCount: ordered.Count,
            MedianDurationMs: median,
            FastestDurationMs: shortest,
            SlowestDurationMs: longest,
            MedianTimeToReadyMs: medianReadyMs,
            MedianTimeToSteadyStateMs: medianSteadyMs,
            MedianLaunchPeakCpuPercent: medianPeakCpu,
            MedianLaunchPeakMemoryBytes: medianPeakMemory,
            Trend: trend,
            TrendDeltaPercent: deltaPercent,
            LatestDurationMs: lastMs,
            LatestMethod: latestMethod,
            LatestAt: last.StartedAt,
            DurationsChronological: durations,
            MethodBreakdown: breakdown,
            LegacyExcludedCount: legacyExcludedCount);
    }

    private static (LaunchTrend Trend, double? DeltaPercent) ComputeTrend(IReadOnlyList<double> durationsChronological)
    {
        // Fewer than six launches gives no trend, which keeps at least three earlier launches to
        // compare against the recent three.
        if (durationsChronological.Count < MinLaunchesForTrend)
        {
            return (LaunchTrend.Insufficient, null);
        }

        var recentWindow = Math.Min(RecentWindow, durationsChronological.Count);
        // With 8 launches, the first 5 form the earlier set and the last 3 the recent set.
        var earlier = durationsChronological.Take(durationsChronological.Count - recentWindow).ToList();
        var recent = durationsChronological.Skip(durationsChronological.Count - recentWindow).ToList();

        var earlierMedian = RobustStats.Median(earlier);
        var recentMedian = RobustStats.Median(recent);

        // A zero earlier median would make the percentage undefined, so the trend is reported as
        // stable with no delta.
        if (earlierMedian <= 0)
        {
            return (LaunchTrend.Stable, null);
        }

        // An earlier median of 1000 ms and a recent one of 1200 ms gives +20%, which is Slower;
        // the 15% threshold is inclusive on both sides.
        var deltaPercent = (recentMedian - earlierMedian) / earlierMedian * 100.0;
        var trend = deltaPercent >= TrendThresholdPercent
            ? LaunchTrend.Slower
            : deltaPercent <= -TrendThresholdPercent
                ? LaunchTrend.Faster
                : LaunchTrend.Stable;
        return (trend, deltaPercent);
    }

    private static double? MedianOf<T>(IReadOnlyList<PersistedSession> sessions, Func<PersistedSession, T?> selector)
        where T : struct
    {
        var values = new List<double>();
        foreach (var session in sessions)
        {
            var value = selector(session);
            if (value.HasValue)
            {
                // Converting to double lets int, long and double values share one median routine.
                values.Add(Convert.ToDouble(value.Value));
            }
        }
        return values.Count == 0 ? null : RobustStats.Median(values);
    }
}
