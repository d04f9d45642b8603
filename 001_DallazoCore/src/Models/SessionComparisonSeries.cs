namespace Dallazo.Core.Models;

/// <summary>
/// Aligned target-vs-project-median series for the post-run analysis charts.
/// All axes share a single <see cref="IntervalSeconds"/> so the
/// CPU, RAM, network and core lanes stay time-aligned in the UI.
/// </summary>
public sealed record SessionComparisonSeries(
    int IntervalSeconds,
    int ContributingPriors,
    IReadOnlyList<double> TargetCpu,
    IReadOnlyList<double> PriorCpu,
    IReadOnlyList<double> TargetRamMb,
    IReadOnlyList<double> PriorRamMb,
    IReadOnlyList<double> TargetNetKb,
    IReadOnlyList<double> PriorNetKb,
    IReadOnlyList<double> TargetCores,
    IReadOnlyList<double> PriorCores,
    IReadOnlyList<double>? TargetGpuVramMb = null,
    IReadOnlyList<double>? PriorGpuVramMb = null);
