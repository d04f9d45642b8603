namespace Dallazo.Core.Models;

/// <summary>
/// Snapshot of one ensemble decision — every input, every gate, every count.
/// Surfaced in the UI tooltip so the user sees the math, not a single number.
/// </summary>
public sealed record PriorSelectionReport(
    /// <summary>Total project+imported candidates considered (after workload-family filter).</summary>
    int TotalCandidates,
    /// <summary>Number that survived all gates and contributed to the estimate.</summary>
    int EligibleCount,
    /// <summary>Number with steady-state ≈ 0 (Codex / Ollama style).</summary>
    int WeakSteadyStateCount,
    /// <summary>Number rejected because they fall outside the active window.</summary>
    int ExcludedTooOld,
    /// <summary>Number rejected because their workload family didn't match.</summary>
    int ExcludedWorkloadMismatch,
    /// <summary>Number rejected because they had no usable VRAM data.</summary>
    int ExcludedNoUsableData,
    /// <summary>Per-project audit trail. UI tooltip enumerates these.</summary>
    IReadOnlyList<PriorSelectionDecision> Decisions,
    /// <summary>Median quality + confidence across the eligible set, in [0..1].</summary>
    double MedianQualityWeight,
    /// <summary>Adaptive window tier the estimator settled on.</summary>
    PriorWindowTier WindowTier,
    /// <summary>Active window in days (after widening if any).</summary>
    double ActiveWindowDays,
    /// <summary>
    /// Capture-band classification of the chosen priors. The estimator uses
    /// this to bucket itself per calibration tier (smoke / short / long /
    /// premium / marathon) so a 30-second smoke test never gets blended with
    /// a 3-hour premium corridor. Defaults to Premium for backward
    /// compatibility with reports persisted before this field existed.
    /// </summary>
    QualityBand SelectedBand = QualityBand.Premium)
{
    /// <summary>Empty report — returned when no priors exist yet.</summary>
    public static readonly PriorSelectionReport Empty = new(
        0, 0, 0, 0, 0, 0,
        Array.Empty<PriorSelectionDecision>(),
        0, PriorWindowTier.Maximum, 0, QualityBand.Smoke);
}
