using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// Detects drifts over a trailing window of daily trend points using a Theil-Sen slope, plus a
/// best-effort comparison of anomaly rates between the two halves of the window.
/// </summary>
public sealed class ProjectLongTermTrendService : IProjectLongTermTrendService
{
    private const int MinBucketsForPublish = 7;
    private const double SurfaceThresholdPercent = 15d;
    private const double StrongThresholdPercent = 30d;

    /// <summary>
    /// Cap on anomalies pulled from the store when computing the failure-spike half. 1000 is more
    /// than enough for any realistic 30-day window per project; smaller projects sit well below
    /// the cap, busy projects get a representative tail.
    /// </summary>
    private const int SpikeAnomalyLookbackLimit = 1000;

    /// <summary>
    /// Mirrors the perf direction's <see cref="MinBucketsForPublish"/> — half-period comparison
    /// only fires when there are at least a week of data so the count is meaningful.
    /// </summary>
    private const int MinSpikeBucketsForPublish = 7;

    /// <summary>
    /// Daily anomaly averages below 0.5 are the noise floor — a project that had zero anomalies
    /// in the first half and a single one in the second half should not flip to an increase just
    /// because the ratio is mathematically unbounded.
    /// </summary>
    private const double SpikeRateNoiseFloor = 0.5;

    private readonly IProjectTrendService _trends;
    private readonly IAnomalyStore _anomalies;

    public ProjectLongTermTrendService(IProjectTrendService trends, IAnomalyStore anomalies)
    {
        _trends = trends ?? throw new ArgumentNullException(nameof(trends));
        _anomalies = anomalies ?? throw new ArgumentNullException(nameof(anomalies));
    }

    public async Task<ProjectLongTermTrend> GetTrendAsync(
        Guid projectId,
        int windowDays = 30,
        CancellationToken cancellationToken = default)
    {
        // A non-positive window falls back to the 30-day default instead of producing an empty or
        // negative range.
        if (windowDays < 1) windowDays = 30;

        var trend = await _trends.GetTrendAsync(
            projectId,
            bucket: TrendBucket.Daily,
            sessionLimit: 5000,
            cancellationToken).ConfigureAwait(false);

        // The cutoff is a moving instant, not a day boundary, so the oldest daily bucket can fall
        // just outside the window.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-windowDays);
        var bucketsInWindow = trend.Points
            .Where(p => p.BucketStart >= cutoff)
            .ToList();

        // With fewer than seven daily buckets, nothing is published, and the spike check is
        // skipped as well.
        if (bucketsInWindow.Count < MinBucketsForPublish)
            return new ProjectLongTermTrend(
                windowDays,
                bucketsInWindow.Count,
                TrendFired: false,
                Array.Empty<LongTermMetricTrend>(),
                SpikeTrend: null);

        var trends = new List<LongTermMetricTrend>(4);
        AddIfMeaningful(trends, AnomalyMetric.Cpu, bucketsInWindow, p => p.CpuPercent);
        AddIfMeaningful(trends, AnomalyMetric.MemoryAvg, bucketsInWindow, p => p.MemoryBytes);
        AddIfMeaningful(trends, AnomalyMetric.NetworkSent, bucketsInWindow, p => p.NetworkBytesPerSec);
        AddIfMeaningful(trends, AnomalyMetric.DiskRead, bucketsInWindow, p => p.DiskBytesPerSec);

        // Strongest changes come first whatever their sign, so a large improvement can rank above
        // a mild increase.
        trends.Sort((a, b) => Math.Abs(b.PercentChangeOverWindow).CompareTo(Math.Abs(a.PercentChangeOverWindow)));

        // Spike half: failure-history direction. Best-effort — when the anomaly store fails or is
        // unavailable, the perf direction is still useful. Compute outside the perf-trend gate so
        // the spike addendum can fire even when no perf metric crossed the surface floor.
        LongTermSpikeTrend? spikeTrend = null;
        try
        {
            spikeTrend = await BuildSpikeTrendAsync(projectId, windowDays, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            spikeTrend = null;
        }

        return new ProjectLongTermTrend(
            windowDays,
            bucketsInWindow.Count,
            TrendFired: true,
            trends,
            spikeTrend);
    }

    private async Task<LongTermSpikeTrend?> BuildSpikeTrendAsync(
        Guid projectId,
        int windowDays,
        CancellationToken cancellationToken)
    {
        var anomalies = await _anomalies.LoadForProjectAsync(
            projectId,
            limit: SpikeAnomalyLookbackLimit,
            cancellationToken).ConfigureAwait(false);

        // Counts are keyed by UTC calendar day, and today is the last slot; for example, a 30-day
        // window starts 29 days before today.
        var todayUtc = DateTimeOffset.UtcNow.Date;
        var windowStartDate = todayUtc.AddDays(-(windowDays - 1));

        var dailyCounts = new int[windowDays];
        var inWindow = 0;
        foreach (var anomaly in anomalies)
        {
            // Anomalies outside the window, including any dated in the future, are skipped rather
            // than clamped.
            var daysFromStart = (int)(anomaly.CapturedAt.UtcDateTime.Date - windowStartDate).TotalDays;
            if (daysFromStart < 0 || daysFromStart >= windowDays) continue;
            dailyCounts[daysFromStart]++;
            inWindow++;
        }

        // This is checked after counting, so a short window still reads the store but never
        // publishes.
        if (windowDays < MinSpikeBucketsForPublish) return null;

        // Split day-by-day counts into two halves. When windowDays is odd, the extra bucket lands
        // in the recent half.
        var halfStart = windowDays / 2;
        long startSum = 0;
        long endSum = 0;
        for (var i = 0; i < halfStart; i++) startSum += dailyCounts[i];
        for (var i = halfStart; i < windowDays; i++) endSum += dailyCounts[i];

        var startBucketCount = halfStart;
        var endBucketCount = windowDays - halfStart;

        // With windowDays of 7, halfStart is 3, so the rates are the sum of days 0 to 2 divided by
        // 3, and the sum of days 3 to 6 divided by 4.
        var startRate = startBucketCount > 0 ? (double)startSum / startBucketCount : 0d;
        var endRate = endBucketCount > 0 ? (double)endSum / endBucketCount : 0d;

        var direction = ClassifySpikeDirection(startRate, endRate);
        if (direction == LongTermTrendDirection.Stable) return null;

        return new LongTermSpikeTrend(
            windowDays,
            windowDays,
            inWindow,
            startRate,
            endRate,
            direction);
    }

    private static LongTermTrendDirection ClassifySpikeDirection(double startRate, double endRate)
    {
        // A strong increase needs at least one anomaly a day in the recent half and at least
        // double the earlier rate. For example, a start rate of 0 and an end rate of 1.0 qualifies
        // as strong.
        if (endRate >= 1.0 && endRate >= 2.0 * startRate)
            return LongTermTrendDirection.StrongIncrease;
        if (endRate >= SpikeRateNoiseFloor && endRate >= 1.2 * startRate)
            return LongTermTrendDirection.MildIncrease;
        // Improvement needs the earlier rate above the noise floor, so a drop from 0.3 to 0 stays
        // Stable.
        if (startRate >= SpikeRateNoiseFloor && endRate <= 0.5 * startRate)
            return LongTermTrendDirection.Improving;
        return LongTermTrendDirection.Stable;
    }

    private static void AddIfMeaningful<T>(
        List<LongTermMetricTrend> output,
        AnomalyMetric metric,
        IReadOnlyList<TrendPoint> buckets,
        Func<TrendPoint, T?> selector)
        where T : struct
    {
        var values = new List<double>(buckets.Count);
        foreach (var bucket in buckets)
        {
            // Missing buckets are skipped, so the slope is fitted over positions in the list of
            // present values, not over calendar days.
            if (selector(bucket) is { } v) values.Add(Convert.ToDouble(v));
        }
        if (values.Count < MinBucketsForPublish) return;

        var median = RobustStats.Median(values);
        if (median <= 0) return; // ratio against zero is degenerate; sensor doesn't usefully track this metric

        var (slope, intercept) = RobustStats.TheilSen(values);
        var yStart = intercept;
        var yEnd = intercept + slope * (values.Count - 1);
        // The change is normalised by the median, not by the starting value; for example, a fitted
        // rise of 20 on a median of 100 gives 20%, which is Mild.
        var percentChange = ((yEnd - yStart) / median) * 100d;

        var direction = ClassifyDirection(percentChange);
        if (direction == LongTermTrendDirection.Stable) return;

        output.Add(new LongTermMetricTrend(
            metric,
            direction,
            percentChange,
            slope,
            median,
            values.Count));
    }

    private static LongTermTrendDirection ClassifyDirection(double percentChange)
    {
        // Increases of 15% or more surface, reaching Strong at 30%; decreases only ever classify
        // as Improving.
        if (percentChange >= StrongThresholdPercent) return LongTermTrendDirection.StrongIncrease;
        if (percentChange >= SurfaceThresholdPercent) return LongTermTrendDirection.MildIncrease;
        if (percentChange <= -SurfaceThresholdPercent) return LongTermTrendDirection.Improving;
        return LongTermTrendDirection.Stable;
    }
}
