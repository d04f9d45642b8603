namespace Dallazo.Core.Models;

public sealed record LongTermMetricTrend(
    AnomalyMetric Metric,
    LongTermTrendDirection Direction,
    double PercentChangeOverWindow,
    double Slope,
    double Median,
    int SampleCount);
