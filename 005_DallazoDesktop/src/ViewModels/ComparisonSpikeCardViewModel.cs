using System.Globalization;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// Spike counts of one metric across the compared runs (<see cref="SpikeComparison"/>): the
/// total, the average per run, the per-run counts for the bar row and the trend chip.
/// </summary>
public sealed class ComparisonSpikeCardViewModel
{
    public ComparisonSpikeCardViewModel(SpikeComparison spikes)
    {
        Spikes = spikes;
        CountsPerRun = spikes.CountsPerRun.Select(c => (double)c).ToList();
    }

    public SpikeComparison Spikes { get; }
    public AnomalyMetric Metric => Spikes.Metric;
    public int TotalCount => Spikes.TotalCount;

    /// <summary>The counts as doubles, for the chart control.</summary>
    public IReadOnlyList<double> CountsPerRun { get; }

    public string Title => Loc.Get(Metric switch
    {
        AnomalyMetric.Cpu => "SessionComparison_Metric_Cpu",
        AnomalyMetric.MemoryAvg => "SessionComparison_Metric_Ram",
        AnomalyMetric.NetworkSent => "SessionComparison_Metric_Network",
        _ => "SessionComparison_Metric_Disk",
    });

    public string AvgPerRunLabel => string.Format(CultureInfo.InvariantCulture, "{0:0.#}", Spikes.AvgPerRun);

    public string TrendLabel => Loc.Get(Spikes.Trend switch
    {
        ComparisonTrend.Improving => "SessionComparison_Trend_Improving",
        ComparisonTrend.Regressing => "SessionComparison_Trend_Regressing",
        _ => "SessionComparison_Trend_Stable",
    });

    public string TrendBrushKey => Spikes.Trend switch
    {
        ComparisonTrend.Improving => "SuccessBrush",
        ComparisonTrend.Regressing => "ErrorBrush",
        _ => "TextMutedBrush",
    };
}
