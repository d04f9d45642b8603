namespace Dallazo.Core.Models;

/// <summary>
/// Classification helpers shared across the whole app so the readiness-vs-settle
/// distinction lives in exactly one place instead of being re-derived per caller.
/// </summary>
public static class LaunchDetectionMethodExtensions
{
    /// <summary>True when the method reports itself ready to run (as opposed to a failure or a settle).</summary>
    public static bool IsReadiness(this LaunchDetectionMethod m) =>
        m is LaunchDetectionMethod.PortBind or LaunchDetectionMethod.LogMarker or LaunchDetectionMethod.HttpReady;

    /// <summary>True when the method reports that nothing shut the process down during the settle window.</summary>
    public static bool IsSettle(this LaunchDetectionMethod m) =>
        m is LaunchDetectionMethod.CpuStable or LaunchDetectionMethod.MemoryPlateau;
}
