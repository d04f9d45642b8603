namespace Dallazo.Core.Models;

/// <summary>
/// The deterministic output of comparing two or more sessions in a project. Pure
/// result type — no UI dependency.
/// </summary>
/// <param name="ProjectId">The project the sessions share.</param>
/// <param name="SelectedCount">How many sessions the caller sent.</param>
/// <param name="ScoreableCount">
/// How many of those were comparable — same project, completed, and old enough.
/// </param>
/// <param name="Points">One entry per scoreable session, in the given order.</param>
/// <param name="Metrics">Per-metric comparison, worst first.</param>
/// <param name="Spikes">Per-session spike count and worst severity.</param>
/// <param name="OverallTrend">
/// The trend of the overall score across the whole window.
/// </param>
/// <param name="OverallDriver">
/// The metric that moved most across the window; <c>null</c> when the overall trend
/// is <see cref="ComparisonTrend.Stable"/>.
/// </param>
/// <param name="OverallScore">
/// The health score of the latest session on its own.
/// </param>
/// <param name="ImprovingCount">How many sessions the comparison scored Improving.</param>
/// <param name="StableCount">How many sessions the comparison scored Stable.</param>
/// <param name="RegressingCount">How many sessions the comparison scored Regressing.</param>
/// <param name="ImpactLevel">
/// The deterministic comparison impact level, in <c>0..100</c>.
/// </param>
/// <param name="Confidence">
/// How much the sessions behind this comparison can be trusted.
/// </param>
public sealed record SessionComparisonResult(
    Guid                               ProjectId,
    int                                SelectedCount,
    int                                ScoreableCount,
    IReadOnlyList<SessionComparisonPoint> Points,
    IReadOnlyList<MetricComparison>       Metrics,
    IReadOnlyList<SpikeComparison>        Spikes,
    ComparisonTrend                       OverallTrend,
    AnomalyMetric?                        OverallDriver,
    double                                OverallScore,
    int                                   ImprovingCount,
    int                                   StableCount,
    int                                   RegressingCount,
    ComparisonImpactLevel                 ImpactLevel,
    ProjectHealthConfidence               Confidence)
{
    /// <summary>True when at least one session in the comparison came out Regressing.</summary>
    public bool HasRegression => RegressingCount > 0;
}

/// <summary>
/// How the memory process moved across one session. Pure result type — no UI
/// dependency.
/// </summary>
/// <param name="StartBytes">Working set in the first meaningful sample.</param>
/// <param name="EndBytes">Working set in the last meaningful sample.</param>
/// <param name="GrowthBytes">
/// Working set at the end minus working set at the start. Negative when the
/// process gave memory back.
/// </param>
/// <param name="GrowthPercent">
/// Relative growth, measured off the lowest point in the first third of the
/// session rather than sample zero, so a just-loaded model does not read as
/// leaked memory.
/// </param>
/// <param name="SlopeBytesPerMinute">The least-squares trend across the session.</param>
/// <param name="Classification">The session's memory-growth classification.</param>
public sealed record SessionMemoryGrowth(
    long                    StartBytes,
    long                    EndBytes,
    long                    GrowthBytes,
    double                  GrowthPercent,
    double                  SlopeBytesPerMinute,
    MemoryGrowthClassification Classification);

/// <summary>
/// How long the CPU metric took to settle, for one session. Pure result type —
/// no UI dependency.
/// </summary>
/// <param name="WarmUpSeconds">
/// Seconds from the first sample to the first one inside the session's own
/// steady-state band. When the metric never settled, this is the whole active
/// span — the session was spent warming up.
/// </param>
/// <param name="SteadyStateCpuPercent">
/// The median CPU share over the steady part, or <c>null</c> when the process
/// never had an active sample.
/// </param>
/// <param name="PriorMedianWarmUpSeconds">
/// The median warm-up across the project's other sessions before this one, or
/// <c>null</c> when this is the only session.
/// </param>
/// <param name="Classification">How the warm-up compared.</param>
public sealed record SessionWarmUp(
    double                 WarmUpSeconds,
    double?                SteadyStateCpuPercent,
    double?                PriorMedianWarmUpSeconds,
    WarmUpClassification   Classification);
