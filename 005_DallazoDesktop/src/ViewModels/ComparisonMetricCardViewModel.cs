using System.Globalization;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One metric of a comparison (<see cref="MetricComparison"/>): its title, its per-run series and
/// the typical / lowest / highest values in the unit the comparison service plots it in (CPU %,
/// RAM MB, network and disk KB/s, GPU VRAM MB, launch seconds), plus its trend chip.
/// </summary>
public sealed class ComparisonMetricCardViewModel
{
    public ComparisonMetricCardViewModel(MetricComparison comparison)
    {
        Comparison = comparison;
    }

    public MetricComparison Comparison { get; }
    public AnomalyMetric Metric => Comparison.Metric;
    public IReadOnlyList<double> Series => Comparison.Series;

    public string ChartTitle => Loc.Get(Metric switch
    {
        AnomalyMetric.Cpu => "SessionComparison_Metric_Cpu",
        AnomalyMetric.MemoryAvg => "SessionComparison_Metric_Ram",
        AnomalyMetric.NetworkSent => "SessionComparison_Metric_Network",
        AnomalyMetric.DiskRead => "SessionComparison_Metric_Disk",
        AnomalyMetric.GpuDedicatedVram => "SessionComparison_Metric_Gpu",
        _ => "SessionComparison_Metric_Launch",
    });

    public string MedianLabel => Format(Comparison.Median);
    public string MinLabel => Format(Comparison.Min);
    public string MaxLabel => Format(Comparison.Max);
    public string LatestLabel => Format(Comparison.Latest);

    /// <summary>Signed change from the oldest to the latest run; empty when it has no percent.</summary>
    public string TrendPercentLabel => Comparison.TrendPercent is { } p
        ? string.Format(CultureInfo.CurrentCulture, "{0:+0.#;-0.#;0}%", p)
        : string.Empty;

    public string TrendLabel => Loc.Get(Comparison.Trend switch
    {
        ComparisonTrend.Improving => "SessionComparison_Trend_Improving",
        ComparisonTrend.Regressing => "SessionComparison_Trend_Regressing",
        _ => "SessionComparison_Trend_Stable",
    });

    public string TrendBrushKey => Comparison.Trend switch
    {
        ComparisonTrend.Improving => "SuccessBrush",
        ComparisonTrend.Regressing => "ErrorBrush",
        _ => "TextMutedBrush",
    };

    public string TrendIcon => Comparison.Trend switch
    {
        ComparisonTrend.Improving => "fa-solid fa-arrow-trend-down",
        ComparisonTrend.Regressing => "fa-solid fa-arrow-trend-up",
        _ => "fa-solid fa-minus",
    };

    private string Format(double value) => Metric switch
    {
        AnomalyMetric.Cpu => string.Format(CultureInfo.InvariantCulture, "{0:0.#} %", value),
        AnomalyMetric.MemoryAvg or AnomalyMetric.GpuDedicatedVram => string.Format(CultureInfo.InvariantCulture, "{0:0} MB", value),
        AnomalyMetric.NetworkSent or AnomalyMetric.DiskRead => string.Format(CultureInfo.InvariantCulture, "{0:0.#} KB/s", value),
        _ => string.Format(CultureInfo.InvariantCulture, "{0:0.#} s", value),
    };
}
