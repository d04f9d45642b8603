using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One reason chip under a metric of the Session Summary's compared tab: why the metric's verdict
/// was reached, with the values behind it in the tooltip.
/// </summary>
public sealed class MetricReasonChipViewModel
{
    public MetricReasonChipViewModel(
        AnomalyMetric metric,
        MetricVerdictReason reason,
        double? observed,
        double? baseline,
        double? robustZ)
    {
        Metric = metric;
        Reason = reason;
        Label = Loc.Get($"MetricReason_{reason}");
        Tooltip = robustZ is { } z
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("MetricReason_TooltipFmt"),
                observed ?? 0, baseline ?? 0, z)
            : Label;
        // A significant change or a tight baseline is worth a look; an improvement reads as good.
        (BrushKey, SoftBrushKey) = reason switch
        {
            MetricVerdictReason.Significant or MetricVerdictReason.TightBaseline => ("WarningBrush", "WarningSoftBrush"),
            MetricVerdictReason.Improvement => ("SuccessBrush", "SuccessSoftBrush"),
            _ => ("TextMutedBrush", "InputBackgroundBrush"),
        };
    }

    public AnomalyMetric Metric { get; }
    public MetricVerdictReason Reason { get; }
    public string Label { get; }
    public string Tooltip { get; }
    public string BrushKey { get; }
    public string SoftBrushKey { get; }
}
