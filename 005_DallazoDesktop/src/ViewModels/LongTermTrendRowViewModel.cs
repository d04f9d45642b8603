using System.Globalization;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One metric row of the long-term trend card (<see cref="LongTermMetricTrend"/>): the metric, its
/// direction over the window and the signed change, coloured like the spike trend (a strong
/// increase in error, a mild one in warning, an improvement in success).
/// </summary>
public sealed class LongTermTrendRowViewModel
{
    public LongTermTrendRowViewModel(LongTermMetricTrend trend, int windowDays)
    {
        Trend = trend;
        WindowDays = windowDays;
    }

    public LongTermMetricTrend Trend { get; }
    public int WindowDays { get; }

    public string MetricLabel => Loc.Get(Trend.Metric switch
    {
        AnomalyMetric.MemoryAvg or AnomalyMetric.MemoryPeak => "ProjectBaseline_MetricLabel_Memory",
        AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived => "ProjectBaseline_MetricLabel_Network",
        AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite => "ProjectBaseline_MetricLabel_Disk",
        _ => "ProjectBaseline_MetricLabel_Cpu",
    });

    public string DirectionLabel => Loc.Get(Trend.Direction switch
    {
        LongTermTrendDirection.StrongIncrease => "ProjectLongTermTrend_Direction_StrongIncrease",
        LongTermTrendDirection.MildIncrease => "ProjectLongTermTrend_Direction_MildIncrease",
        LongTermTrendDirection.Improving => "ProjectLongTermTrend_Direction_Improving",
        _ => "ProjectLongTermTrend_Direction_Stable",
    });

    public string ChangeLabel => string.Format(
        CultureInfo.CurrentCulture,
        Loc.Get("ProjectLongTermTrend_ChangeFmt"),
        Trend.PercentChangeOverWindow,
        WindowDays);

    public string BrushKey => Trend.Direction switch
    {
        LongTermTrendDirection.StrongIncrease => "ErrorBrush",
        LongTermTrendDirection.MildIncrease => "WarningBrush",
        LongTermTrendDirection.Improving => "SuccessBrush",
        _ => "TextMutedBrush",
    };

    public string IconValue => Trend.Direction switch
    {
        LongTermTrendDirection.StrongIncrease or LongTermTrendDirection.MildIncrease => "fa-solid fa-arrow-trend-up",
        LongTermTrendDirection.Improving => "fa-solid fa-arrow-trend-down",
        _ => "fa-solid fa-minus",
    };
}
