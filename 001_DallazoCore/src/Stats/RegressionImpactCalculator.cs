using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// The regression scorer shared by the baseline, branch, trend and comparison services. A metric's
/// impact is its robust z-score against the weighted prior window: (target − weighted median)
/// over a noise scale, where the scale is the weighted MAD of the priors, never below the metric's
/// absolute floor nor 10 % of the baseline. Only rises score: WeightedImpact is the positive
/// z-score times the resource weight and the phase factor, the figure the Watch and Regression
/// thresholds of <see cref="RegressionWeights"/> read.
/// </summary>
public static class RegressionImpactCalculator
{
    /// <summary>Share of the baseline that counts as ordinary run-to-run noise.</summary>
    private const double RelativeNoiseFraction = 0.10;

    /// <summary>
    /// Scoreable with the default weights. Used as a method group by the trend and branch
    /// services.
    /// </summary>
    public static bool IsScoreable(PersistedSession session) =>
        IsScoreable(session, RegressionWeights.Default);

    /// <summary>
    /// A session is scoreable when it has exited, carries aggregates with at least one sample, was
    /// not orphaned (its figures are takeover-contaminated) and ran at least
    /// <see cref="RegressionWeights.MinSessionDurationSeconds"/>.
    /// </summary>
    public static bool IsScoreable(PersistedSession session, RegressionWeights weights)
    {
        if (session.ExitedAt is null || session.WasOrphaned) return false;
        if (session.Aggregates is not { SampleCount: > 0 }) return false;
        return DurationSeconds(session) >= weights.MinSessionDurationSeconds;
    }

    /// <summary>
    /// Wall-clock length of the run in seconds, floored at 1 so rates divided by it stay finite. A
    /// session that has not exited counts as 1 second.
    /// </summary>
    public static double DurationSeconds(PersistedSession session)
    {
        var end = session.ExitedAt ?? session.StartedAt;
        return Math.Max(1.0, (end - session.StartedAt).TotalSeconds);
    }

    /// <summary>
    /// The smallest absolute change that counts for a metric: CPU and GPU use the CPU percent
    /// floor, memory and VRAM the memory floor, disk and network their byte-rate floors. Launch
    /// duration has no floor.
    /// </summary>
    public static double FloorFor(AnomalyMetric metric, RegressionWeights weights) => metric switch
    {
        AnomalyMetric.Cpu or AnomalyMetric.LaunchPeakCpu or AnomalyMetric.GpuPercent => weights.CpuFloorPercent,
        AnomalyMetric.MemoryAvg or AnomalyMetric.MemoryPeak or AnomalyMetric.LaunchPeakMemory
            or AnomalyMetric.GpuDedicatedVram or AnomalyMetric.GpuSharedVram => weights.MemoryFloorBytes,
        AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite => weights.DiskFloorBytesPerSec,
        AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived => weights.NetworkFloorBytesPerSec,
        _ => 0.0,
    };

    /// <summary>
    /// Quality of one session as a prior, in [MinDurationWeight, 1]: the duration weight
    /// (duration / ProjectionEligibleSeconds) ^ DurationDecayExponent, capped at 1, with runs
    /// shorter than ShortSessionThresholdSeconds at the minimum; a crashed run (orphaned, or a
    /// nonzero exit it was not stopped into) is scaled by CrashedSessionQualityFactor.
    /// </summary>
    public static double ComputeQualityWeight(PersistedSession session, RegressionWeights weights)
    {
        var seconds = DurationSeconds(session);
        var durationWeight = seconds < weights.ShortSessionThresholdSeconds
            ? weights.MinDurationWeight
            : Math.Clamp(
                Math.Pow(seconds / Math.Max(1.0, weights.ProjectionEligibleSeconds), weights.DurationDecayExponent),
                weights.MinDurationWeight, 1.0);

        var crashed = session.WasOrphaned
                      || (!session.WasManuallyStopped && session.ExitCode is { } code && code != 0);
        return crashed ? durationWeight * weights.CrashedSessionQualityFactor : durationWeight;
    }

    /// <summary>
    /// Weights each prior by recency × duration similarity and returns the pairs newest first.
    /// Recency halves every RecencyHalfLifeDays of age against <paramref name="now"/>. Once there
    /// are DurationFilterMinSamples priors, a prior whose duration differs from the target's by
    /// more than DurationSimilarityFactor times decays as (factor / ratio) ^ DurationDecayExponent,
    /// never below MinDurationWeight.
    /// </summary>
    public static IReadOnlyList<(PersistedSession Session, double Weight)> WeightByRecencyAndDuration(
        PersistedSession target,
        IReadOnlyList<PersistedSession> priors,
        DateTimeOffset now,
        RegressionWeights weights)
    {
        var halfLife = Math.Max(1e-6, weights.RecencyHalfLifeDays);
        var targetSeconds = DurationSeconds(target);
        var matchDurations = priors.Count >= weights.DurationFilterMinSamples;

        var result = new List<(PersistedSession Session, double Weight)>(priors.Count);
        foreach (var prior in priors.OrderByDescending(p => p.StartedAt))
        {
            var ageDays = Math.Max(0.0, (now - prior.StartedAt).TotalDays);
            var weight = Math.Pow(0.5, ageDays / halfLife);

            if (matchDurations)
            {
                var priorSeconds = DurationSeconds(prior);
                var ratio = Math.Max(priorSeconds, targetSeconds) / Math.Min(priorSeconds, targetSeconds);
                if (ratio > weights.DurationSimilarityFactor)
                {
                    weight *= Math.Max(
                        weights.MinDurationWeight,
                        Math.Pow(weights.DurationSimilarityFactor / ratio, weights.DurationDecayExponent));
                }
            }

            result.Add((prior, weight));
        }
        return result;
    }

    /// <summary>
    /// Factor for a prior's steady-state length: MinDurationWeight below MinSteadyStateSeconds,
    /// 1 from ProjectionEligibleSeconds on, linear in between.
    /// </summary>
    public static double SteadyStateQualityWeight(double steadyStateSeconds, RegressionWeights weights)
    {
        if (steadyStateSeconds >= weights.ProjectionEligibleSeconds) return 1.0;
        if (steadyStateSeconds < weights.MinSteadyStateSeconds) return weights.MinDurationWeight;
        var span = weights.ProjectionEligibleSeconds - weights.MinSteadyStateSeconds;
        if (span <= 0) return 1.0;
        var t = (steadyStateSeconds - weights.MinSteadyStateSeconds) / span;
        return weights.MinDurationWeight + (1.0 - weights.MinDurationWeight) * t;
    }

    /// <summary>
    /// Scores one metric against the prior window, every prior counting equally and no phase
    /// discount. Used by the branch comparison.
    /// </summary>
    public static MetricImpact Compute(
        AnomalyMetric metric,
        double? target,
        IReadOnlyList<double> baseline,
        double weight,
        double floor)
    {
        var ones = new double[baseline.Count];
        Array.Fill(ones, 1.0);
        return Compute(metric, target, baseline, ones, weight, floor, 1.0);
    }

    /// <summary>
    /// Scores one metric: <paramref name="prior"/> holds the prior values, <paramref name="weights"/>
    /// their weights by position. With fewer than MinHistoricalSessions priors the MAD is not
    /// trusted and the scale falls back to the floor and the relative noise (LowDataFallback).
    /// Both sides under the floor leave the metric idle (BelowActivityFloor); a change smaller
    /// than the floor scores 0 (Stable); a fall scores 0 (Improvement).
    /// </summary>
    public static MetricImpact Compute(
        AnomalyMetric metric,
        double? target,
        IReadOnlyList<double> prior,
        IReadOnlyList<double> weights,
        double resourceWeight,
        double absoluteFloor,
        double phaseFactor)
    {
        if (target is not { } observed || prior.Count == 0)
        {
            return new MetricImpact(metric, null, 0, 0, target, null, null,
                new[] { MetricVerdictReason.LowDataFallback });
        }

        var weighted = weights.Count == prior.Count;
        var baseline = weighted ? RobustStats.WeightedMedian(prior, weights) : RobustStats.Median(prior);
        var mad = weighted ? RobustStats.WeightedMad(prior, weights) : RobustStats.Mad(prior);
        var delta = observed - baseline;
        double? deltaPercent = baseline > 0 ? delta / baseline * 100.0 : null;

        var reasons = new List<MetricVerdictReason>(2);
        var lowData = prior.Count < RegressionWeights.Default.MinHistoricalSessions;
        if (lowData) reasons.Add(MetricVerdictReason.LowDataFallback);

        if (absoluteFloor > 0 && Math.Max(observed, baseline) < absoluteFloor)
        {
            reasons.Add(MetricVerdictReason.BelowActivityFloor);
            return new MetricImpact(metric, deltaPercent, 0, 0, observed, baseline, 0, reasons);
        }

        var relativeNoise = Math.Abs(baseline) * RelativeNoiseFraction;
        var scale = Math.Max(absoluteFloor, relativeNoise);
        if (!lowData) scale = Math.Max(scale, mad);
        // Everything zero (e.g. spike counts of 0): one unit is the noise.
        if (scale <= 0) scale = 1.0;

        var z = delta / scale;
        if (!lowData)
        {
            reasons.Add(mad > Math.Max(absoluteFloor, relativeNoise)
                ? MetricVerdictReason.HighVariance
                : MetricVerdictReason.TightBaseline);
        }

        if (Math.Abs(delta) < absoluteFloor)
        {
            reasons.Add(MetricVerdictReason.Stable);
            return new MetricImpact(metric, deltaPercent, z, 0, observed, baseline, z, reasons);
        }

        var weightedImpact = Math.Max(0.0, z) * resourceWeight * phaseFactor;
        reasons.Add(delta < 0
            ? MetricVerdictReason.Improvement
            : weightedImpact >= RegressionWeights.Default.WatchThreshold
                ? MetricVerdictReason.Significant
                : MetricVerdictReason.Stable);
        return new MetricImpact(metric, deltaPercent, z, weightedImpact, observed, baseline, z, reasons);
    }

    /// <summary>
    /// Scores a metric seen from several angles (e.g. average, p95 and peak CPU). Each angle is
    /// scored on its own; the impact is the mean over the angles that have data, so one noisy
    /// angle cannot carry the verdict alone. Delta, observed and baseline values and reasons come
    /// from the first angle with data, the primary one.
    /// </summary>
    public static MetricImpact ComputeMultiAngle(
        AnomalyMetric metric,
        (double? Target, IReadOnlyList<double> Prior, IReadOnlyList<double> Weights)[] angles,
        double resourceWeight,
        double absoluteFloor,
        double phaseFactor)
    {
        MetricImpact? primary = null;
        double raw = 0, weighted = 0;
        var scored = 0;
        foreach (var (target, prior, weights) in angles)
        {
            if (target is null || prior.Count == 0) continue;
            var impact = Compute(metric, target, prior, weights, resourceWeight, absoluteFloor, phaseFactor);
            primary ??= impact;
            raw += impact.RawImpact;
            weighted += impact.WeightedImpact;
            scored++;
        }

        if (primary is null)
        {
            var first = angles.Length > 0 ? angles[0].Target : null;
            return new MetricImpact(metric, null, 0, 0, first, null, null,
                new[] { MetricVerdictReason.LowDataFallback });
        }

        return primary with { RawImpact = raw / scored, WeightedImpact = weighted / scored };
    }

    /// <summary>
    /// Counts the impacts by verdict: at or above RegressionThreshold, at or above WatchThreshold,
    /// below both (Stable), and those with nothing to score (no baseline, or idle under the floor),
    /// which are Ignored.
    /// </summary>
    public static VerdictRollup ComputeRollup(List<MetricImpact> impacts, RegressionWeights weights)
    {
        int stable = 0, watch = 0, regression = 0, ignored = 0;
        foreach (var impact in impacts)
        {
            var reasons = impact.Reasons;
            if (impact.BaselineValue is null
                || (reasons is not null && reasons.Contains(MetricVerdictReason.BelowActivityFloor)))
                ignored++;
            else if (impact.WeightedImpact >= weights.RegressionThreshold)
                regression++;
            else if (impact.WeightedImpact >= weights.WatchThreshold)
                watch++;
            else
                stable++;
        }
        return new VerdictRollup(stable, watch, regression, ignored);
    }

    /// <summary>
    /// The health of a project with a single scoreable run: no verdict, the run's own figures as
    /// the Latest values, Low confidence and an empty window.
    /// </summary>
    public static ProjectHealth BuildFirstRunBaseline(PersistedSession session)
    {
        var a = session.Aggregates;
        var seconds = DurationSeconds(session);
        double? network = a is null ? null : ((a.TotalNetSentBytes ?? 0) + (a.TotalNetReceivedBytes ?? 0)) / seconds;
        double? disk = a is null ? null : ((a.TotalDiskReadBytes ?? 0) + (a.TotalDiskWriteBytes ?? 0)) / seconds;

        return new ProjectHealth(
            Status: ProjectHealthStatus.Baseline,
            SummaryKey: "ProjectBaseline_HealthSummary_Baseline",
            PrimaryImpactPercent: 0,
            Impacts: Array.Empty<MetricImpact>(),
            CpuDeltaPercent: null,
            MemoryDeltaPercent: null,
            NetworkDeltaPercent: null,
            LaunchMsDeltaPercent: null,
            Confidence: ProjectHealthConfidence.Low,
            WindowCount: 0,
            LatestCpuPercent: a?.AvgCpuPercent,
            LatestCpuFreqMhz: a?.AvgCpuFrequencyMhz,
            LatestMemoryBytes: a?.AvgMemoryBytes,
            LatestNetworkBytesPerSec: network,
            LatestDiskBytesPerSec: disk,
            LatestSessionDurationSeconds: seconds,
            LatestVramBytes: a?.AvgGpuDedicatedVramBytes,
            LatestVramUsagePercent: a?.AvgGpuPercent);
    }
}
