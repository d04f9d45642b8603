using System;

namespace Dallazo.Core.Models;

/// <summary>
/// Tuning parameters for the adaptive regression detector.
/// </summary>
public sealed record RegressionWeights(
    double CpuWeight,
    double MemoryWeight,
    double DiskWeight,
    double NetworkWeight,
    double LaunchPhaseFactor,
    double RuntimePhaseFactor,
    int MinHistoricalSessions,
    double WatchThreshold,
    double RegressionThreshold,
    double CpuFloorPercent,
    long MemoryFloorBytes,
    long DiskFloorBytesPerSec,
    long NetworkFloorBytesPerSec,
    // Dedicated duration-matcher tunables. Kept distinct from
    // CpuWeight/MemoryWeight/DiskWeight/NetworkWeight, which serve a different
    // purpose (relative per-metric importance in the composite score) and must
    // retain their own tuning surface.
    double DurationSimilarityFactor,
    int MinSessionDurationSeconds,
    int DurationFilterMinSamples,
    // Predictive side. DurationDecayExponent and MinDurationWeight shape the
    // decay curve in DurationWeight.ComputeWeight; ShortSessionThresholdSeconds is
    // the ShortSession classification boundary; CrashMinSampleCount is the floor
    // below which GlobalHealthScore omits a stability component;
    // CrashedSessionQualityFactor scales each crashed session's point-estimate
    // weight in the Fresh-window classifier.
    double DurationDecayExponent,
    double MinDurationWeight,
    int ShortSessionThresholdSeconds,
    int CrashMinSampleCount,
    double CrashedSessionQualityFactor,
    // Comparison-window selection. ComparisonWindowMaxSize bounds the
    // recency window fed to the comparator; RecencyHalfLifeDays and the two
    // EffectiveN thresholds shape WindowStatisticsCalculator's recency decay
    // and confidence tier - distinct from the duration-matcher decay curve.
    int ComparisonWindowMaxSize,
    double RecencyHalfLifeDays,
    double HighConfidenceEffectiveN,
    double MediumConfidenceEffectiveN,
    // Age-tiered window selection. MinSteadyStateSeconds bounds the
    // steady-state filter; PrimaryComparisonAgeDays/ExtendedComparisonAgeDays and
    // MaxComparisonAgeDays are the age-tier thresholds that drive ComparisonWindowType;
    // MinPriorsForFreshWindow is the cold-start floor for the Fresh tier.
    double MinSteadyStateSeconds,
    double ProjectionEligibleSeconds,
    double PrimaryComparisonAgeDays,
    double ExtendedComparisonAgeDays,
    double MaxComparisonAgeDays,
    int MinPriorsForFreshWindow,
    double WorkloadShapeFactor,
    // Steady-state quality gate. SteadyStateRollingWindow bounds the
    // newest-first sessions used to compute the projected resource values;
    // ProjectionMinStability is the Stable/Unstable coefficient-of-variation
    // ceiling CpuMedian and DiskWritePeakBytesPerSec must stay under.
    int SteadyStateRollingWindow,
    double ProjectionMinStability,
    // Regression-detection steady-state gate. All four durations are
    // seconds. The weights are decreasing dwell-time weights used by
    // SteadyStateResourceSelector to select representative resource metrics
    // from the steady-state window; SmallPoolBypassThreshold is the
    // session-count floor below which the selector takes the whole window
    // as-is instead of applying thresholds.
    double PremiumMinDurationSeconds = 300,
    double StandardMinDurationSeconds = 180,
    double LeanMinDurationSeconds = 120,
    double BriefMinDurationSeconds = 60,
    double PremiumBandWeight = 1.0,
    double SolidBandWeight = 0.9,
    double StandardBandWeight = 0.75,
    double LeanBandWeight = 0.55,
    double BriefBandWeight = 0.40,
    double SmokeBandWeight = 0.25,
    int SmallPoolBypassThreshold = 3)
{
    // Shared baseline instance. Positional record properties are init-only, so it cannot be
    // altered in place; a variant is made with a with-expression, which leaves Default unchanged.
    // The last eleven arguments repeat the parameter defaults, so a change to one of those
    // defaults has to be made in both places to keep Default in step. The byte floors are worked
    // out in long arithmetic: the memory floor is 50 * 1024 * 1024 = 52,428,800 bytes, the disk
    // floor is 100 * 1024 = 102,400 bytes per second and the network floor is 50 * 1024 = 51,200
    // bytes per second. Several values come in ordered sets that these defaults keep:
    // RegressionThreshold (4.0) sits above WatchThreshold (2.0); HighConfidenceEffectiveN (8) sits
    // above MediumConfidenceEffectiveN (3); the age tiers rise from 5 to 10 to 21 days; the
    // duration floors fall from 300 to 180, 120 and 60 seconds; and the band weights fall from 1.0
    // to 0.25.
    public static readonly RegressionWeights Default = new(
        CpuWeight: 1.0,
        MemoryWeight: 1.5,
        DiskWeight: 0.7,
        NetworkWeight: 0.5,
        LaunchPhaseFactor: 0.7,
        RuntimePhaseFactor: 1.0,
        MinHistoricalSessions: 5,
        WatchThreshold: 2.0,
        RegressionThreshold: 4.0,
        CpuFloorPercent: 5.0,
        MemoryFloorBytes: 50L * 1024 * 1024,
        DiskFloorBytesPerSec: 100L * 1024,
        NetworkFloorBytesPerSec: 50L * 1024,
        DurationSimilarityFactor: 3.0,
        MinSessionDurationSeconds: 5,
        DurationFilterMinSamples: 3,
        DurationDecayExponent: 0.5,
        MinDurationWeight: 0.15,
        ShortSessionThresholdSeconds: 10,
        CrashMinSampleCount: 10,
        CrashedSessionQualityFactor: 0.5,
        ComparisonWindowMaxSize: 30,
        RecencyHalfLifeDays: 5.0,
        HighConfidenceEffectiveN: 8,
        MediumConfidenceEffectiveN: 3,
        MinSteadyStateSeconds: 30,
        ProjectionEligibleSeconds: 300,
        PrimaryComparisonAgeDays: 5,
        ExtendedComparisonAgeDays: 10,
        MaxComparisonAgeDays: 21,
        MinPriorsForFreshWindow: 3,
        WorkloadShapeFactor: 5.0,
        SteadyStateRollingWindow: 3,
        ProjectionMinStability: 0.5,
        PremiumMinDurationSeconds: 300,
        StandardMinDurationSeconds: 180,
        LeanMinDurationSeconds: 120,
        BriefMinDurationSeconds: 60,
        PremiumBandWeight: 1.0,
        SolidBandWeight: 0.9,
        StandardBandWeight: 0.75,
        LeanBandWeight: 0.55,
        BriefBandWeight: 0.40,
        SmokeBandWeight: 0.25,
        SmallPoolBypassThreshold: 3);
}
