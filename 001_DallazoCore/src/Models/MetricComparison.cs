namespace Dallazo.Core.Models;

/// <summary>
/// Public DTO for the comparison canvas.
/// </summary>
public sealed record MetricComparison(
    AnomalyMetric Metric,
    bool HasData,
    double Mean,
    double Median,
    double Min,
    double Max,
    double Oldest,
    double Latest,
    double Slope,
    double? TrendPercent,
    double TrendScore,
    double WeightedImpact,
    ComparisonTrend Trend,
    IReadOnlyList<double> Series,
    IReadOnlyList<double> Timeline,
    IReadOnlyList<int> Boundaries);
