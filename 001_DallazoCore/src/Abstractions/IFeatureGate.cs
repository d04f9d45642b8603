namespace Dallazo.Core.Abstractions;

public interface IFeatureGate
{
    /// <summary>
    /// These nullable limits let a tier leave a limit unset. Callers must treat null separately
    /// from zero.
    /// </summary>
    int? SessionRetentionDays { get; }
    int? UiSessionDisplayCap { get; }
    /// <summary>
    /// Non-nullable, so every tier sets a baseline window size.
    /// </summary>
    int BaselineWindowSize { get; }
    int? MaxProjects { get; }
    bool CanSeeRegressionVerdict { get; }
    bool CanSeeTrendCharts { get; }
    bool CanSeeLongTermTrend { get; }
    bool CanSeeBranchComparison { get; }
    bool CanSeeComparisonVerdict { get; }
    bool CanSeeSessionDeepDive { get; }
    bool CanSeeDetailedSessionStats { get; }

    /// <summary>
    /// Pro-only: network-block kind (firewall rules) for the network-isolation slider. Free
    /// users still see the slider but the host filters firewall out of the dropdown.
    /// </summary>
    bool CanUseFirewallNetworkBlock { get; }

    /// <summary>
    /// Pro-only: cross-application TCP sweep (all foreign-PID connections to own-project ports) and
    /// its dashboard strip. Free tier filters out and per-project connection rows hide cross-app noise.
    /// </summary>
    bool CanSeeCrossAppConnections { get; }

    /// <summary>
    /// Raised when gate values change. Subscribers should reread the properties rather than cache
    /// them.
    /// </summary>
    event EventHandler Changed;
}
