namespace Dallazo.Core.Models;

/// <summary>
/// Per-metric snapshot across all runs in a comparison. The series holds
/// occurrence COUNTS (not point values): how often the metric went anomalous
/// in each session. Individual score curves are represented by
/// <see cref="MetricComparison"/>.
/// </summary>
public sealed record SpikeComparison(
    AnomalyMetric Metric,
    int TotalCount,
    double AvgPerRun,
    IReadOnlyList<int> CountsPerRun,
    double Slope,
    ComparisonTrend Trend);
