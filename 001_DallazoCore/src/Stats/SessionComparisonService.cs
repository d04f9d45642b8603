using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// Cross-session trend reasoning for a UI-selected subset of sessions of one
/// project. Computes per-metric robust statistics (mean / median / min / max /
/// first / last), a robust trend (Theil–Sen slope, MAD-normalised) classified
/// on a resource-weighted score, an overall trend driven by the metric with the
/// highest weighted impact, and a spike-load breakdown by anomaly category.
/// </summary>
public sealed class SessionComparisonService : ISessionComparisonService
{
    /// <summary>
    /// Used when the residuals around the fitted slope have no spread (MAD = 0).
    /// Percent change vs. baseline median is scaled by this to synthesize a
    /// robust z-score.
    /// </summary>
    private const double FallbackTrendPercentPerSigma = 15.0;

    private const int LoadLimit = 5000;

    private readonly ISessionStore _sessions;
    private readonly IAnomalyStore _anomalies;
    private readonly ISessionIntervalStore _intervals;
    private readonly RegressionWeights _weights;

    public SessionComparisonService(
        ISessionStore sessions,
        IAnomalyStore anomalies,
        ISessionIntervalStore intervals,
        RegressionWeights? weights = null)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _anomalies = anomalies ?? throw new ArgumentNullException(nameof(anomalies));
        _intervals = intervals ?? throw new ArgumentNullException(nameof(intervals));
        _weights = weights ?? RegressionWeights.Default;
    }

    public async Task<SessionComparisonResult?> GetComparisonAsync(
        Guid projectId,
        IReadOnlyList<Guid> sessionIds,
        bool includeGpu = false,
        CancellationToken cancellationToken = default)
    {
        if (sessionIds is null || sessionIds.Count == 0) return null;

        // Duplicate ids collapse here, so RequestedSessionCount can be larger than the number of
        // sessions actually compared.
        var wanted = new HashSet<Guid>(sessionIds);
        // Only the newest LoadLimit sessions the store returns are searched, so older selected ids
        // may drop out silently.
        var all = await _sessions.LoadForProjectAsync(projectId, LoadLimit, cancellationToken).ConfigureAwait(false);
        // Sessions that are not scoreable are dropped before any statistics, and the rest are
        // sorted oldest first because the trend index stands for time order.
        var selected = all
            .Where(s => wanted.Contains(s.Id) && RegressionImpactCalculator.IsScoreable(s, _weights))
            .OrderBy(s => s.StartedAt)
            .ToList();

        var points = selected.Select(s => new SessionComparisonPoint(
                s.Id,
                s.DisplayName,
                s.StartedAt,
                s.ExitedAt,
                RegressionImpactCalculator.DurationSeconds(s)))
            .ToList();

        var intervalsBySession = await LoadIntervalsAsync(selected, cancellationToken).ConfigureAwait(false);

        var metrics = new List<MetricComparison>();
        if (selected.Count > 0)
        {
            metrics.Add(Build(AnomalyMetric.Cpu, selected, intervalsBySession, _weights.CpuWeight, Cpu, IvlCpu));
            metrics.Add(Build(AnomalyMetric.MemoryAvg, selected, intervalsBySession, _weights.MemoryWeight, RamMb, IvlRamMb));
            metrics.Add(Build(AnomalyMetric.NetworkSent, selected, intervalsBySession, _weights.NetworkWeight, NetKbPerSec, IvlNetKbPerSec));
            metrics.Add(Build(AnomalyMetric.DiskRead, selected, intervalsBySession, _weights.DiskWeight, DiskKbPerSec, IvlDiskKbPerSec));
            if (includeGpu)
                metrics.Add(Build(AnomalyMetric.GpuDedicatedVram, selected, intervalsBySession, _weights.MemoryWeight, GpuVramMb, IvlGpuVramMb));
            // Launch duration uses the CPU weight and has no per-interval selector, so its
            // timeline always holds one value per session.
            metrics.Add(Build(AnomalyMetric.LaunchDuration, selected, intervalsBySession, _weights.CpuWeight, LaunchSeconds, null));
        }

        // Spike buckets use the same filtered and ordered sessions as the metrics, so bucket
        // counts line up with Points.
        var spikes = await BuildSpikesAsync(projectId, selected, cancellationToken).ConfigureAwait(false);

        ComparisonTrend overall;
        AnomalyMetric? drivingMetric = null;
        double overallScore = 0;
        // With fewer than two scoreable sessions no trend exists, so the verdict is Insufficient
        // and OverallScore stays 0.
        if (selected.Count < 2)
        {
            overall = ComparisonTrend.Insufficient;
        }
        else
        {
            // WeightedImpact decides which metric drives the verdict; metrics without data never
            // compete.
            var topImpactMetric = metrics
                .Where(m => m.HasData)
                .OrderByDescending(m => m.WeightedImpact)
                .FirstOrDefault();
            var hasImprovingStrength = metrics.Any(m => m.HasData && m.Trend == ComparisonTrend.Improving);

            overallScore = topImpactMetric?.WeightedImpact ?? 0;
            // The overall verdict is Regressing when the metric with the highest weighted impact
            // reaches the watch threshold, even if other metrics improve.
            if (overallScore >= _weights.WatchThreshold)
            {
                overall = ComparisonTrend.Regressing;
                drivingMetric = topImpactMetric!.Metric;
            }
            else if (hasImprovingStrength)
            {
                overall = ComparisonTrend.Improving;
                // Among improving metrics the strongest weighted one is named as the driver.
                drivingMetric = metrics
                    .Where(m => m.HasData && m.Trend == ComparisonTrend.Improving)
                    .OrderByDescending(ImprovingMagnitude)
                    .Select(m => (AnomalyMetric?)m.Metric)
                    .FirstOrDefault();
            }
            else
            {
                overall = ComparisonTrend.Stable;
            }
        }

        var improvingCount = 0;
        var stableCount = 0;
        var regressingCount = 0;
        var maxTrendScore = 0d;
        foreach (var m in metrics)
        {
            if (!m.HasData || m.Trend == ComparisonTrend.Insufficient) continue;
            switch (m.Trend)
            {
                case ComparisonTrend.Improving: improvingCount++; break;
                case ComparisonTrend.Regressing: regressingCount++; break;
                default: stableCount++; break;
            }
            // TrendScore holds the robust z (unweighted, rising or falling), so this ranking score is
            // the resource-weighted strength of the trend in either direction.
            maxTrendScore = Math.Max(maxTrendScore, m.TrendScore * ResourceWeightFor(m.Metric));
        }

        // Any positive score below the watch threshold is labelled Minor, and a score of
        // exactly 0 is labelled Minimal.
        var impactLevel = maxTrendScore >= _weights.RegressionThreshold
            ? ComparisonImpactLevel.Significant
            : maxTrendScore >= _weights.WatchThreshold
                ? ComparisonImpactLevel.Moderate
                : maxTrendScore > 0
                    ? ComparisonImpactLevel.Minor
                    : ComparisonImpactLevel.Minimal;

        // Confidence depends only on how many scoreable sessions remain after filtering, not on
        // how many were requested.
        var confidence = selected.Count >= 8
            ? ProjectHealthConfidence.High
            : selected.Count >= 4
                ? ProjectHealthConfidence.Medium
                : ProjectHealthConfidence.Low;

        return new SessionComparisonResult(
            projectId,
            SelectedCount: sessionIds.Count,
            ScoreableCount: selected.Count,
            Points: points,
            Metrics: metrics,
            Spikes: spikes,
            OverallTrend: overall,
            OverallDriver: drivingMetric,
            OverallScore: overallScore,
            ImprovingCount: improvingCount,
            StableCount: stableCount,
            RegressingCount: regressingCount,
            ImpactLevel: impactLevel,
            Confidence: confidence);
    }

    /// <summary>
    /// Builds a <see cref="MetricComparison"/> for one resource/duration. The
    /// statistics and the trend are computed over the per-session aggregates of
    /// the <paramref name="ordered"/> sessions. <see cref="MetricComparison.Timeline"/>
    /// keeps the per-observation series (interval snapshots where available,
    /// otherwise the aggregate) in time order with
    /// <see cref="MetricComparison.SessionBoundaries"/> marking where each session
    /// begins so the UI can band sessions without collapsing real spikes.
    /// </summary>
    /// <param name="selector">Single per-session aggregate (used for the stats, the per-session bars, and as timeline fallback).</param>
    /// <param name="intervalSelector">Optional per-interval selector that turns one PersistedSession into multiple timeline values.</param>
    private MetricComparison Build(
        AnomalyMetric metric,
        IReadOnlyList<PersistedSession> ordered,
        IReadOnlyDictionary<Guid, List<SessionIntervalSnapshot>> intervalsBySession,
        double resourceWeight,
        Func<PersistedSession, double?> selector,
        Func<SessionIntervalSnapshot, double?>? intervalSelector)
    {
        // Per-session aggregate is the baseline source for the bars and for
        // robust stats. We also build the timeline alongside it so the metrics
        // chart and the stats stay consistent regardless of whether intervals
        // exist for this metric (a session that has only disk Bps samples but
        // no CPU samples will contribute its CPU aggregate once to the timeline
        // and N disk interval values once to disk's timeline).
        var values = new double[ordered.Count];
        var known = new List<double>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            var v = selector(ordered[i]);
            // Sessions without this aggregate show as 0 in the per-session bars but are left out
            // of the stats and trend, so first/last and the trend index run over known values
            // only.
            values[i] = v ?? 0;
            if (v is not null) known.Add(v.Value);
        }

        var (timelineForChart, boundaries) = BuildTimeline(ordered, intervalsBySession, selector, intervalSelector);

        // No session has this aggregate: HasData is false and the metric is skipped for the
        // overall verdict and the counts.
        if (known.Count == 0)
            return new MetricComparison(metric, false, 0, 0, 0, 0, 0, 0, 0, null, 0, 0, ComparisonTrend.Insufficient, values, timelineForChart, boundaries);

        double mean = 0;
        double min = known[0], max = known[0];
        foreach (var v in known) { mean += v; if (v < min) min = v; if (v > max) max = v; }
        mean /= known.Count;
        var median = RobustStats.Median(known);
        var first = known[0];
        var last = known[^1];

        var floor = FloorDisplay(metric);
        // The floor is converted to the selector's display unit (MB, KB/s, percent) so it compares
        // with the median directly.
        var scoreBlocked = median < floor;

        var (slope, robustZ, percentChange, trend, trendScore) =
            ComputeTrend(known, median, resourceWeight, scoreBlocked);

        return new MetricComparison(metric, true, mean, median, min, max, first, last,
            slope, percentChange, robustZ, trendScore, trend, values, timelineForChart, boundaries);
    }

    /// <summary>
    /// Walks each session in chronological order and emits one entry for every
    /// per-interval observation of the metric. When a session has no matching
    /// interval samples, it falls back to its single aggregate (so legacy
    /// sessions without per-interval data still contribute). Boundaries record
    /// the index where each session's first observation lands so the chart can
    /// draw thin separators between sessions without collapsing their points.
    /// </summary>
    private static (IReadOnlyList<double> Timeline, IReadOnlyList<int> Boundaries) BuildTimeline(
        IReadOnlyList<PersistedSession> ordered,
        IReadOnlyDictionary<Guid, List<SessionIntervalSnapshot>> intervalsBySession,
        Func<PersistedSession, double?> aggSelector,
        Func<SessionIntervalSnapshot, double?>? intervalSelector)
    {
        var timeline = new List<double>();
        var boundaries = new List<int>();
        foreach (var session in ordered)
        {
            var sessionStart = timeline.Count;
            if (intervalSelector is not null
                && intervalsBySession.TryGetValue(session.Id, out var intervals)
                && intervals.Count > 0)
            {
                foreach (var iv in intervals)
                {
                    var v = intervalSelector(iv);
                    if (v is not null) timeline.Add(v.Value);
                }
            }
            // The aggregate stands in only when the intervals yielded no value for this metric, so
            // a session never mixes interval values and its aggregate.
            if (timeline.Count == sessionStart)
            {
                var agg = aggSelector(session);
                if (agg is not null) timeline.Add(agg.Value);
            }
            // A session with neither interval values nor an aggregate adds no boundary, so
            // boundaries can be fewer than sessions.
            if (timeline.Count > sessionStart) boundaries.Add(sessionStart);
        }
        return (timeline, boundaries);
    }

    private async Task<IReadOnlyDictionary<Guid, List<SessionIntervalSnapshot>>> LoadIntervalsAsync(
        IReadOnlyList<PersistedSession> ordered,
        CancellationToken ct)
    {
        var bySession = new Dictionary<Guid, List<SessionIntervalSnapshot>>();
        if (ordered.Count == 0) return bySession;
        try
        {
            var ids = ordered.Select(s => s.Id).ToList();
            foreach (var iv in await _intervals.LoadForSessionsAsync(ids, ct).ConfigureAwait(false))
            {
                if (!bySession.TryGetValue(iv.SessionId, out var bucket))
                {
                    bucket = new List<SessionIntervalSnapshot>();
                    bySession[iv.SessionId] = bucket;
                }
                bucket.Add(iv);
            }
            Comparison<SessionIntervalSnapshot> byStart = (a, b) => a.IntervalStart.CompareTo(b.IntervalStart);
            // Each session's snapshots are sorted by start time so the timeline runs in time order
            // whatever order the store returns them in.
            foreach (var (_, list) in bySession) list.Sort(byStart);
        }
        catch
        {
            // Best-effort: comparisons still build from aggregates when this
            // query fails. Never abort the whole comparison result over
            // per-interval detail.
            bySession.Clear();
        }
        return bySession;
    }

    /// <summary>
    /// Robust regression on <c>chrono</c> (the metric values, oldest → newest).
    /// Emits the slope, percent change, a robust z-score, and the trend
    /// classification together with the resource-weighted score used to rank
    /// metrics against each other.
    /// </summary>
    private (double Slope, double RobustZ, double? PercentChange, ComparisonTrend Trend, double TrendScore) ComputeTrend(
        IReadOnlyList<double> chrono,
        double median,
        double resourceWeight,
        bool scoreBlocked)
    {
        // A single known value cannot carry a slope, so it reports Insufficient rather than
        // Stable.
        if (chrono.Count < 2)
            return (0, 0, null, ComparisonTrend.Insufficient, 0);

        // Metrics whose median is below the resource floor are reported Stable with zero score, so
        // small absolute noise on idle resources never ranks as a regression.
        if (scoreBlocked)
            return (0, 0, null, ComparisonTrend.Stable, 0);

        var (slope, intercept) = RobustStats.TheilSen(chrono);
        // Cumulative change across the whole series: slope times the index span, e.g. slope 2 over
        // 4 sessions gives 6.
        var cumulative = slope * (chrono.Count - 1);
        // A zero or negative median leaves percent change null, and with MAD 0 the robust z then
        // falls to 0.
        double? percentChange = median > 0 ? (cumulative / median) * 100.0 : null;

        // Robust z: cumulative change over the MAD of the residuals around the
        // fitted line; falls back to the scaled percent change when MAD is zero.
        var residuals = new double[chrono.Count];
        for (var i = 0; i < chrono.Count; i++)
        {
            var fit = intercept + slope * i;
            residuals[i] = chrono[i] - fit;
        }
        var mad = RobustStats.Mad(residuals);
        // Example: values 10, 12, 14, 16 fit exactly, so MAD is 0; slope 2 gives cumulative 6, and
        // with median 13 the percent change is about 46.2, which becomes z of about 3.08 at 15
        // percent per sigma.
        var robustZ = mad > 0
            ? Math.Abs(cumulative) / mad
            : (percentChange.HasValue
                ? Math.Abs(percentChange.Value) / FallbackTrendPercentPerSigma
                : 0);

        // Only a rising slope feeds the regression score, and only a falling one the improvement
        // score, so a flat fit (slope 0) is always Stable whatever its spread.
        var risingZ = slope > 0 ? robustZ : 0;
        var fallingZ = slope < 0 ? robustZ : 0;

        var tentativeRegress = risingZ * resourceWeight;
        var tentativeImprove = fallingZ * resourceWeight;

        ComparisonTrend trend;
        if (tentativeRegress >= _weights.WatchThreshold)
            trend = ComparisonTrend.Regressing;
        else if (tentativeImprove >= _weights.WatchThreshold)
            trend = ComparisonTrend.Improving;
        else
            trend = ComparisonTrend.Stable;

        // The last value is the regression side only (0 when the slope is zero or negative) and
        // becomes the record's WeightedImpact; the record's TrendScore takes robustZ, which
        // ImprovingMagnitude weighs for a falling slope.
        return (slope, robustZ, percentChange, trend, tentativeRegress);
    }

    private async Task<IReadOnlyList<SpikeComparison>> BuildSpikesAsync(
        Guid projectId,
        IReadOnlyList<PersistedSession> ordered,
        CancellationToken ct)
    {
        if (ordered.Count == 0) return Array.Empty<SpikeComparison>();

        IReadOnlyList<Anomaly> anomalies;
        try
        {
            anomalies = await _anomalies.LoadForProjectAsync(projectId, LoadLimit, ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed anomaly query gives no spike buckets instead of failing the comparison.
            return Array.Empty<SpikeComparison>();
        }

        return BuildSpikeLoad(ordered, anomalies);
    }

    /// <summary>
    /// Pure logic behind <see cref="BuildSpikesAsync"/>.
    /// Accumulates anomalies into CPU / memory / network / disk buckets and
    /// computes the per-bucket robust trend across the chronological session set.
    /// The metric labels reused here mirror the resource-load names so the UI
    /// can localise them with the same lookup table.
    /// </summary>
    public IReadOnlyList<SpikeComparison> BuildSpikeLoad(
        IReadOnlyList<PersistedSession> chronological,
        IReadOnlyList<Anomaly> anomalies)
    {
        if (chronological is null || chronological.Count == 0) return Array.Empty<SpikeComparison>();
        anomalies ??= Array.Empty<Anomaly>();

        var bySession = new Dictionary<Guid, List<Anomaly>>();
        foreach (var a in anomalies)
        {
            if (!bySession.TryGetValue(a.SessionId, out var bucket))
            {
                bucket = new List<Anomaly>();
                bySession[a.SessionId] = bucket;
            }
            bucket.Add(a);
        }

        // Anomaly metrics are folded into four resource buckets: launch peaks count under CPU or
        // memory, graphics memory under memory, and both directions under network and disk.
        return new List<SpikeComparison>(4)
        {
            BuildSpikeBucket(AnomalyMetric.Cpu, chronological, bySession, IsCpuAnomaly),
            BuildSpikeBucket(AnomalyMetric.MemoryAvg, chronological, bySession, IsMemoryAnomaly),
            BuildSpikeBucket(AnomalyMetric.NetworkSent, chronological, bySession, IsNetworkAnomaly),
            BuildSpikeBucket(AnomalyMetric.DiskRead, chronological, bySession, IsDiskAnomaly),
        };
    }

    /// <summary>
    /// Builds the per-metric resource-load view (CPU, memory, network, disk,
    /// duration + optional GPU VRAM). Same shape as <see cref="Build"/>, but
    /// only from the scoreable sessions' aggregates, without per-interval rows.
    /// </summary>
    public IReadOnlyList<MetricComparison> BuildMetricLoad(
        IReadOnlyList<PersistedSession> chronological,
        bool includeGpu)
    {
        if (chronological is null || chronological.Count == 0)
            return Array.Empty<MetricComparison>();

        // Applies the same scoreable filter and oldest-first order as GetComparisonAsync, so both
        // paths rank identical inputs the same way.
        var ordered = chronological
            .Where(s => RegressionImpactCalculator.IsScoreable(s, _weights))
            .OrderBy(s => s.StartedAt)
            .ToList();

        if (ordered.Count == 0) return Array.Empty<MetricComparison>();

        // BuildMetricLoad is the pure, sync path — no ISessionIntervalStore call here,
        // so the timeline falls back to single-aggregate mode (one observation per session).
        var emptyIntervals = new Dictionary<Guid, List<SessionIntervalSnapshot>>();
        var list = new List<MetricComparison>(6)
        {
            Build(AnomalyMetric.Cpu, ordered, emptyIntervals, _weights.CpuWeight, Cpu, IvlCpu),
            Build(AnomalyMetric.MemoryAvg, ordered, emptyIntervals, _weights.MemoryWeight, RamMb, IvlRamMb),
            Build(AnomalyMetric.NetworkSent, ordered, emptyIntervals, _weights.NetworkWeight, NetKbPerSec, IvlNetKbPerSec),
            Build(AnomalyMetric.DiskRead, ordered, emptyIntervals, _weights.DiskWeight, DiskKbPerSec, IvlDiskKbPerSec),
        };
        if (includeGpu)
            list.Add(Build(AnomalyMetric.GpuDedicatedVram, ordered, emptyIntervals, _weights.MemoryWeight, GpuVramMb, IvlGpuVramMb));
        list.Add(Build(AnomalyMetric.LaunchDuration, ordered, emptyIntervals, _weights.CpuWeight, LaunchSeconds, null));
        return list;
    }

    /// <summary>
    /// Builds one <see cref="SpikeComparison"/> bucket. The session value is the
    /// count of anomalies in that bucket's category; the trend is computed over
    /// chronological order.
    /// </summary>
    private SpikeComparison BuildSpikeBucket(
        AnomalyMetric bucket,
        IReadOnlyList<PersistedSession> ordered,
        IReadOnlyDictionary<Guid, List<Anomaly>> bySession,
        Func<AnomalyMetric, bool> matches)
    {
        var counts = new int[ordered.Count];
        var total = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            var c = 0;
            if (bySession.TryGetValue(ordered[i].Id, out var bucketAnomalies))
            {
                foreach (var a in bucketAnomalies)
                {
                    if (matches(a.Metric)) c++;
                }
            }
            counts[i] = c;
            total += c;
        }

        var values = new double[counts.Length];
        for (var i = 0; i < counts.Length; i++) values[i] = counts[i];
        var median = RobustStats.Median(values);
        // Spike counts use weight 1 and are never floor-blocked, so any rising count at the watch
        // threshold is reported Regressing.
        var (slope, _, _, trend, _) = ComputeTrend(values, median, 1.0, false);
        return new SpikeComparison(
            bucket,
            total,
            ordered.Count > 0 ? (double)total / ordered.Count : 0,
            counts,
            slope,
            trend);
    }

    private static bool IsCpuAnomaly(AnomalyMetric m) =>
        m is AnomalyMetric.Cpu or AnomalyMetric.LaunchPeakCpu;

    private static bool IsMemoryAnomaly(AnomalyMetric m) =>
        m is AnomalyMetric.MemoryAvg or AnomalyMetric.GpuDedicatedVram or AnomalyMetric.LaunchPeakMemory;

    private static bool IsNetworkAnomaly(AnomalyMetric m) =>
        m is AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived;

    private static bool IsDiskAnomaly(AnomalyMetric m) =>
        m is AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite;

    private double ImprovingMagnitude(MetricComparison m)
    {
        // Slope convention: Theil-Sen on chrono (oldest → newest). A negative
        // slope means the metric falls between runs, i.e. each later run uses
        // less of the resource.
        if (!(m.Slope < 0)) return 0;
        return m.TrendScore * ResourceWeightFor(m.Metric);
    }

    private double ResourceWeightFor(AnomalyMetric metric)
    {
        return metric switch
        {
            AnomalyMetric.Cpu => _weights.CpuWeight,
            AnomalyMetric.MemoryAvg => _weights.MemoryWeight,
            AnomalyMetric.GpuDedicatedVram => _weights.MemoryWeight,
            AnomalyMetric.NetworkSent => _weights.NetworkWeight,
            AnomalyMetric.DiskRead => _weights.DiskWeight,
            AnomalyMetric.LaunchDuration => _weights.CpuWeight,
            _ => 1.0,
        };
    }

    private double FloorDisplay(AnomalyMetric metric)
    {
        return metric switch
        {
            AnomalyMetric.Cpu => _weights.CpuFloorPercent,
            AnomalyMetric.MemoryAvg => _weights.MemoryFloorBytes / (1024.0 * 1024.0),
            AnomalyMetric.GpuDedicatedVram => _weights.MemoryFloorBytes / (1024.0 * 1024.0),
            AnomalyMetric.NetworkSent => _weights.NetworkFloorBytesPerSec / 1024.0,
            AnomalyMetric.DiskRead => _weights.DiskFloorBytesPerSec / 1024.0,
            _ => 0
        };
    }

    private static double? Cpu(PersistedSession s) => s.Aggregates?.AvgCpuPercent;

    private static double? RamMb(PersistedSession s) =>
        s.Aggregates?.AvgMemoryBytes is long bytes ? bytes / (1024.0 * 1024.0) : null;

    private static double? NetKbPerSec(PersistedSession s)
    {
        var agg = s.Aggregates;
        if (agg is null || (agg.TotalNetSentBytes is null && agg.TotalNetReceivedBytes is null))
            return null;
        // A missing direction counts as 0, so a session with only sent bytes still yields a rate.
        var bytes = (agg.TotalNetSentBytes ?? 0) + (agg.TotalNetReceivedBytes ?? 0);
        // Total bytes are turned into an average rate over the session's duration, e.g. 10,240,000
        // bytes in 100 s gives 100 KB/s.
        return bytes / RegressionImpactCalculator.DurationSeconds(s) / 1024.0;
    }

    private static double? DiskKbPerSec(PersistedSession s)
    {
        var agg = s.Aggregates;
        if (agg is null || (agg.TotalDiskReadBytes is null && agg.TotalDiskWriteBytes is null))
            return null;
        var bytes = (agg.TotalDiskReadBytes ?? 0) + (agg.TotalDiskWriteBytes ?? 0);
        return bytes / RegressionImpactCalculator.DurationSeconds(s) / 1024.0;
    }

    private static double? GpuVramMb(PersistedSession s) =>
        s.Aggregates?.AvgGpuDedicatedVramBytes is long bytes ? bytes / (1024.0 * 1024.0) : null;

    private static double? LaunchSeconds(PersistedSession s) =>
        s.Aggregates?.LaunchDurationMs is int ms ? ms / 1000.0 : null;

    // ----- per-interval selectors --------------------------------------------
    // These mirror the aggregate selectors above but pull from SessionIntervalSnapshot
    // rows so the timeline preserves the spikes the aggregate mean would have erased.

    private static double? IvlCpu(SessionIntervalSnapshot s) => s.AvgCpuPercent;

    private static double? IvlRamMb(SessionIntervalSnapshot s) =>
        s.AvgMemoryBytes is long bytes ? bytes / (1024.0 * 1024.0) : null;

    private static double? IvlNetKbPerSec(SessionIntervalSnapshot s)
    {
        if (s.AvgNetSentBps is null && s.AvgNetReceivedBps is null) return null;
        // Interval values are already per second, so they are only summed and scaled to KB/s,
        // without dividing by duration.
        return ((s.AvgNetSentBps ?? 0) + (s.AvgNetReceivedBps ?? 0)) / 1024.0;
    }

    private static double? IvlDiskKbPerSec(SessionIntervalSnapshot s)
    {
        if (s.AvgDiskReadBps is null && s.AvgDiskWriteBps is null) return null;
        return ((s.AvgDiskReadBps ?? 0) + (s.AvgDiskWriteBps ?? 0)) / 1024.0;
    }

    private static double? IvlGpuVramMb(SessionIntervalSnapshot s) =>
        s.AvgGpuDedicatedVramBytes is long bytes ? bytes / (1024.0 * 1024.0) : null;
}
