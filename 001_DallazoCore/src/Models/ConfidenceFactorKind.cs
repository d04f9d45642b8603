/*
 * Seven confidence factors, with Coverage first at zero.
 */
namespace Dallazo.Core.Models;

public enum ConfidenceFactorKind
{
    Coverage,
    Cleanliness,
    TargetQuality,
    Freshness,
    Comparability,
    Stability,
    SpikeLoad,
}
