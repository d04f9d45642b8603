/*
 * Nine verdict reasons, with None at zero as the unset value.
 */
namespace Dallazo.Core.Models;

public enum MetricVerdictReason
{
    None,
    BelowActivityFloor,
    OnTrend,
    HighVariance,
    TightBaseline,
    Improvement,
    LowDataFallback,
    Significant,
    Stable,
}
