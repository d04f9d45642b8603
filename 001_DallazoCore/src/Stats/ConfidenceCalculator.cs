using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// How far a run's verdict can be trusted. Each <see cref="ConfidenceFactorKind"/> scores in
/// [0, 1]; the overall score is their weighted mean. Coverage is the Kish effective sample size of
/// the prior weights against HighConfidenceEffectiveN.
/// </summary>
public static class ConfidenceCalculator
{
    private const double CoverageWeight = 0.25;
    private const double CleanlinessWeight = 0.15;
    private const double TargetQualityWeight = 0.15;
    private const double FreshnessWeight = 0.15;
    private const double ComparabilityWeight = 0.10;
    private const double StabilityWeight = 0.10;
    private const double SpikeLoadWeight = 0.10;

    /// <summary>Overall score needed, on top of the effective N, for High and for Medium.</summary>
    private const double HighScore = 0.7;
    private const double MediumScore = 0.4;

    public static ConfidenceReport Build(
        PersistedSession target,
        IReadOnlyList<PersistedSession> priors,
        IReadOnlyList<double> weights,
        IReadOnlyDictionary<Guid, List<Anomaly>> anomaliesBySession,
        DateTimeOffset now)
    {
        var tuning = RegressionWeights.Default;
        var factors = new List<ConfidenceFactor>(7);

        // Coverage: effective N = (Σw)² / Σw², so ten priors of which one carries all the weight
        // count as about one.
        double sum = 0, sumSq = 0;
        for (var i = 0; i < weights.Count; i++)
        {
            var w = Math.Max(0.0, weights[i]);
            sum += w;
            sumSq += w * w;
        }
        var effectiveN = sumSq > 0 ? sum * sum / sumSq : 0.0;
        factors.Add(Factor(ConfidenceFactorKind.Coverage,
            Math.Min(1.0, effectiveN / Math.Max(1.0, tuning.HighConfidenceEffectiveN)), CoverageWeight,
            $"{effectiveN:0.0}"));

        // Cleanliness: share of priors that ended cleanly (not orphaned; stopped or exit code 0).
        var clean = priors.Count(p => !p.WasOrphaned
                                      && (p.WasManuallyStopped || p.ExitCode is null || p.ExitCode == 0));
        factors.Add(Factor(ConfidenceFactorKind.Cleanliness,
            priors.Count > 0 ? (double)clean / priors.Count : 0.0, CleanlinessWeight,
            $"{clean}/{priors.Count}"));

        factors.Add(Factor(ConfidenceFactorKind.TargetQuality,
            RegressionImpactCalculator.ComputeQualityWeight(target, tuning), TargetQualityWeight, null));

        // Freshness: recency of the median prior age, halving every RecencyHalfLifeDays.
        double freshness = 0.0;
        double? medianAge = null;
        if (priors.Count > 0)
        {
            medianAge = RobustStats.Median(priors.Select(p => Math.Max(0.0, (now - p.StartedAt).TotalDays)).ToArray());
            freshness = Math.Pow(0.5, medianAge.Value / Math.Max(1e-6, tuning.RecencyHalfLifeDays));
        }
        factors.Add(Factor(ConfidenceFactorKind.Freshness, freshness, FreshnessWeight,
            medianAge is { } age ? $"{age:0.#}d" : null));

        // Comparability: median duration ratio (shorter / longer) between the target and each prior.
        var targetSeconds = RegressionImpactCalculator.DurationSeconds(target);
        var comparability = priors.Count > 0
            ? RobustStats.Median(priors.Select(p =>
            {
                var s = RegressionImpactCalculator.DurationSeconds(p);
                return Math.Min(s, targetSeconds) / Math.Max(s, targetSeconds);
            }).ToArray())
            : 0.0;
        factors.Add(Factor(ConfidenceFactorKind.Comparability, comparability, ComparabilityWeight, null));

        // Stability: 1 − MAD / median of the priors' average CPU; half marks without CPU data.
        var cpu = priors.Select(p => p.Aggregates?.AvgCpuPercent).OfType<double>().ToArray();
        var stability = 0.5;
        if (cpu.Length > 0)
        {
            var median = RobustStats.Median(cpu);
            stability = median > 0 ? 1.0 - Math.Min(1.0, RobustStats.Mad(cpu) / median) : 1.0;
        }
        factors.Add(Factor(ConfidenceFactorKind.Stability, stability, StabilityWeight, null));

        // Spike load: 1 / (1 + anomalies per prior), so a spiky history lowers trust.
        var spikes = 0;
        foreach (var p in priors)
            if (anomaliesBySession.TryGetValue(p.Id, out var list)) spikes += list.Count;
        var perRun = priors.Count > 0 ? (double)spikes / priors.Count : 0.0;
        factors.Add(Factor(ConfidenceFactorKind.SpikeLoad, 1.0 / (1.0 + perRun), SpikeLoadWeight,
            $"{perRun:0.##}"));

        double weighted = 0, total = 0;
        foreach (var f in factors)
        {
            weighted += f.Score * f.Weight;
            total += f.Weight;
        }
        return new ConfidenceReport(total > 0 ? weighted / total : 0.0, factors);
    }

    /// <summary>
    /// High needs HighConfidenceEffectiveN priors and an overall score of 0.7, Medium
    /// MediumConfidenceEffectiveN priors and 0.4; anything less is Low.
    /// </summary>
    public static ProjectHealthConfidence Tier(int count, ConfidenceReport report)
    {
        var tuning = RegressionWeights.Default;
        if (count >= tuning.HighConfidenceEffectiveN && report.OverallScore >= HighScore)
            return ProjectHealthConfidence.High;
        if (count >= tuning.MediumConfidenceEffectiveN && report.OverallScore >= MediumScore)
            return ProjectHealthConfidence.Medium;
        return ProjectHealthConfidence.Low;
    }

    private static ConfidenceFactor Factor(ConfidenceFactorKind kind, double score, double weight, string? context) =>
        new(kind, Math.Clamp(score, 0.0, 1.0), weight, $"ConfidenceFactor_{kind}", context);
}
