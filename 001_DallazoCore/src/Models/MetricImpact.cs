namespace Dallazo.Core.Models;

/// <summary>
/// The regression score of one metric against its prior window. WeightedImpact is the figure
/// the verdict thresholds read.
/// </summary>
public sealed record MetricImpact(
    AnomalyMetric Metric,
    double? DeltaPercent,
    double RawImpact,
    double WeightedImpact,
    double? ObservedValue = null,
    double? BaselineValue = null,
    double? RobustZ = null,
    IReadOnlyList<MetricVerdictReason>? Reasons = null);
