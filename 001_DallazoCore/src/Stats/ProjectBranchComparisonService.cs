/*
 * Compares two git branches of one project by loading up to 5000 stored sessions, keeping the
 * scoreable ones whose branch matches each name ordinally, and scoring CPU, memory, network and
 * disk when both sides reach MinSessionsPerBranch. For each metric, ScoreMetric collects
 * non-negative per-session values, reduces the target side to a median and passes it with the full
 * baseline list to RegressionImpactCalculator.Compute. The impacts are sorted so the largest
 * weighted impact sets the status against the weight thresholds. Bad names or too few sessions
 * yield an unpublished comparison with null health.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

public sealed class ProjectBranchComparisonService : IProjectBranchComparisonService
{
    /// <summary>Below this sessions-per-branch count the surface gates out.</summary>
    private const int MinSessionsPerBranch = 3;

    private readonly ISessionStore _sessions;
    /// <summary>
    /// Supplies per-metric weights, the floors read through FloorFor, and the Watch and Regression
    /// thresholds; a null argument falls back to RegressionWeights.Default.
    /// </summary>
    private readonly RegressionWeights _weights;

    public ProjectBranchComparisonService(
        ISessionStore sessions,
        RegressionWeights? weights = null)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _weights = weights ?? RegressionWeights.Default;
    }

    public async Task<BranchComparison> CompareAsync(
        Guid projectId,
        string baselineBranch,
        string targetBranch,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only names return before any load, reporting zero sessions on both
        // sides.
        if (string.IsNullOrWhiteSpace(baselineBranch) || string.IsNullOrWhiteSpace(targetBranch))
            return EmptyComparison(baselineBranch, targetBranch, 0, 0);

        // The match is ordinal, so "Main" against "main" is not caught here and goes on to be
        // compared.
        if (string.Equals(baselineBranch, targetBranch, StringComparison.Ordinal))
            return EmptyComparison(baselineBranch, targetBranch, 0, 0);

        // At most 5000 sessions are requested, so sessions beyond what the store returns count
        // toward neither branch.
        var sessions = await _sessions.LoadForProjectAsync(projectId, limit: 5000, cancellationToken)
            .ConfigureAwait(false);

        var baseline = sessions
            .Where(s => RegressionImpactCalculator.IsScoreable(s) &&
                        string.Equals(s.GitBranch, baselineBranch, StringComparison.Ordinal))
            .ToList();

        var target = sessions
            .Where(s => RegressionImpactCalculator.IsScoreable(s) &&
                        string.Equals(s.GitBranch, targetBranch, StringComparison.Ordinal))
            .ToList();

        // Each side must reach the minimum on its own; for example, 3 baseline and 2 target
        // sessions returns unpublished with counts 3 and 2.
        if (baseline.Count < MinSessionsPerBranch || target.Count < MinSessionsPerBranch)
            return EmptyComparison(baselineBranch, targetBranch, baseline.Count, target.Count);

        var health = ScoreBranchComparison(baseline, target);
        return new BranchComparison(
            baselineBranch,
            targetBranch,
            baseline.Count,
            target.Count,
            true,
            health);
    }

    public async Task<IReadOnlyList<string>> GetKnownBranchesAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        var sessions = await _sessions.LoadForProjectAsync(projectId, limit: 5000, cancellationToken)
            .ConfigureAwait(false);

        // Uses the same scoreable filter and ordinal comparer as CompareAsync, drops blank branch
        // names, and returns them distinct and ordinally sorted.
        return sessions
            .Where(RegressionImpactCalculator.IsScoreable)
            .Select(s => s.GitBranch)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Select(b => b!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(b => b, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Scores the four project metrics between two flat session groups
    /// (baseline branch and target branch).
    /// </summary>
    private ProjectHealth ScoreBranchComparison(
        IReadOnlyList<PersistedSession> baseline,
        IReadOnlyList<PersistedSession> target)
    {
        // Each metric gets its own selector, weight and floor; memory widens the byte average to a
        // nullable double, and network and disk use per-second rates over the session duration.
        var impacts = new List<MetricImpact>
        {
            ScoreMetric(
                AnomalyMetric.Cpu, baseline, target,
                s => s.Aggregates?.AvgCpuPercent,
                _weights.CpuWeight, RegressionImpactCalculator.FloorFor(AnomalyMetric.Cpu, _weights)),

            ScoreMetric(
                AnomalyMetric.MemoryAvg, baseline, target,
                s => s.Aggregates?.AvgMemoryBytes is { } bytes ? bytes : (double?)null,
                _weights.MemoryWeight, RegressionImpactCalculator.FloorFor(AnomalyMetric.MemoryAvg, _weights)),

            ScoreMetric(
                AnomalyMetric.NetworkSent, baseline, target,
                BytesPerSec,
                _weights.NetworkWeight, RegressionImpactCalculator.FloorFor(AnomalyMetric.NetworkSent, _weights)),

            ScoreMetric(
                AnomalyMetric.DiskRead, baseline, target,
                DiskBytesPerSec,
                _weights.DiskWeight, RegressionImpactCalculator.FloorFor(AnomalyMetric.DiskRead, _weights)),
        };

        // Descending sort, so index 0 holds the largest weighted impact and the list is ranked for
        // display.
        impacts.Sort((a, b) => b.WeightedImpact.CompareTo(a.WeightedImpact));

        var topImpact = impacts.Count > 0 ? impacts[0].WeightedImpact : 0d;
        // The Regression threshold is checked before Watch, so a value that reaches both is
        // reported as Regression.
        var status = topImpact >= _weights.RegressionThreshold ? ProjectHealthStatus.Regression
            : topImpact >= _weights.WatchThreshold ? ProjectHealthStatus.Watch
            : ProjectHealthStatus.Stable;

        var summaryKey = status switch
        {
            ProjectHealthStatus.Regression => "ProjectBaseline_HealthSummary_Regression",
            ProjectHealthStatus.Watch => "ProjectBaseline_HealthSummary_Watch",
            _ => "ProjectBaseline_HealthSummary_Stable",
        };

        // Confidence follows the smaller side: 10 baseline and 6 target sessions give minCount 6
        // and Medium, 8 or more on both sides give High, and 3 or 4 give Low.
        var minCount = Math.Min(baseline.Count, target.Count);
        var confidence = minCount >= 8 ? ProjectHealthConfidence.High
            : minCount >= 5 ? ProjectHealthConfidence.Medium
            : ProjectHealthConfidence.Low;

        // Fields the branch view does not compute are passed as null, and WindowCount carries the
        // baseline count.
        return new ProjectHealth(
            status,
            summaryKey,
            topImpact,
            impacts,
            FindDelta(impacts, AnomalyMetric.Cpu),
            FindDelta(impacts, AnomalyMetric.MemoryAvg),
            FindDelta(impacts, AnomalyMetric.NetworkSent),
            LaunchMsDeltaPercent: null,
            confidence,
            WindowCount: baseline.Count,
            VramDeltaPercent: null,
            VramUsageDeltaPercent: null);
    }

    private static MetricImpact ScoreMetric(
        AnomalyMetric metric,
        IReadOnlyList<PersistedSession> baseline,
        IReadOnlyList<PersistedSession> target,
        Func<PersistedSession, double?> selector,
        double weight,
        double floor)
    {
        var baselineValues = new List<double>(baseline.Count);
        foreach (var s in baseline)
        {
            // Null or negative values are skipped, so a side can hold fewer values than it has
            // sessions.
            if (selector(s) is { } v && v >= 0) baselineValues.Add(v);
        }

        var targetValues = new List<double>(target.Count);
        foreach (var s in target)
        {
            if (selector(s) is { } v && v >= 0) targetValues.Add(v);
        }

        // With no usable values on either side, Compute is not called and a placeholder built from
        // null and two zeros is returned instead.
        if (baselineValues.Count == 0 || targetValues.Count == 0)
            return new MetricImpact(metric, null, 0d, 0d);

        // Only the target side is reduced to a median; the baseline goes in as its full value
        // list.
        double? targetMedian = RobustStats.Median(targetValues);
        return RegressionImpactCalculator.Compute(metric, targetMedian, baselineValues, weight, floor);
    }

    /// <summary>
    /// Missing sent or received totals count as 0; for example, 6,000 sent plus 4,000 received over
    /// a 10-second duration gives 1,000 bytes per second. Sessions without aggregates yield null
    /// and are skipped.
    /// </summary>
    private static double? BytesPerSec(PersistedSession s)
    {
        var agg = s.Aggregates;
        if (agg is null) return null;
        return ((agg.TotalNetSentBytes ?? 0) + (agg.TotalNetReceivedBytes ?? 0))
            / RegressionImpactCalculator.DurationSeconds(s);
    }

    /// <summary>
    /// Same as BytesPerSec, but sums disk reads and writes.
    /// </summary>
    private static double? DiskBytesPerSec(PersistedSession s)
    {
        var agg = s.Aggregates;
        if (agg is null) return null;
        return ((agg.TotalDiskReadBytes ?? 0) + (agg.TotalDiskWriteBytes ?? 0))
            / RegressionImpactCalculator.DurationSeconds(s);
    }

    /// <summary>
    /// Looks the metric up by value rather than by position, because the list has been re-sorted by
    /// impact; it returns null if the metric is absent.
    /// </summary>
    private static double? FindDelta(IReadOnlyList<MetricImpact> impacts, AnomalyMetric metric)
    {
        foreach (var impact in impacts)
        {
            if (impact.Metric == metric) return impact.DeltaPercent;
        }
        return null;
    }

    /// <summary>
    /// Null branch names become empty strings. Published is false and health is null, which marks
    /// every early exit in CompareAsync.
    /// </summary>
    private static BranchComparison EmptyComparison(string baseline, string target, int baseCount, int targetCount) =>
        new(
            baseline ?? string.Empty,
            target ?? string.Empty,
            baseCount,
            targetCount,
            false,
            null);
}
