/*
 * Four anomaly kinds, with Spike at zero as the default value.
 */
namespace Dallazo.Core.Models;

public enum AnomalyKind
{
    Spike,
    Drift,
    Regression,
    LaunchAnomaly,
}
