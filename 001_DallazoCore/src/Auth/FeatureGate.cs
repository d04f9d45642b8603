using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Auth;

/// <summary>
/// The free-tier limits and the Pro switches, read from <see cref="ILicenseService"/> on each
/// access; <see cref="Changed"/> follows the licence's own Changed.
/// </summary>
public sealed class FeatureGate : IFeatureGate
{
    /// <summary>Free covers one project (the wording in the desktop's project-cap dialog).</summary>
    public const int FreeMaxProjects = 1;

    /// <summary>Free shows and diffs only a project's most recent sessions.</summary>
    public const int FreeSessionDisplayCap = 10;

    /// <summary>The baseline window both tiers score over (the baseline service's default).</summary>
    public const int DefaultBaselineWindowSize = 10;

    private readonly ILicenseService _license;

    public FeatureGate(ILicenseService license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _license.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    private bool IsPro => _license.IsPro;

    /// <summary>Unset on both tiers: Free is limited by what it shows, not by deleting history.</summary>
    public int? SessionRetentionDays => null;
    public int? UiSessionDisplayCap => IsPro ? null : FreeSessionDisplayCap;
    public int BaselineWindowSize => DefaultBaselineWindowSize;
    public int? MaxProjects => IsPro ? null : FreeMaxProjects;
    public bool CanSeeRegressionVerdict => IsPro;
    public bool CanSeeTrendCharts => IsPro;
    public bool CanSeeLongTermTrend => IsPro;
    public bool CanSeeBranchComparison => IsPro;
    public bool CanSeeComparisonVerdict => IsPro;
    public bool CanSeeSessionDeepDive => IsPro;
    public bool CanSeeDetailedSessionStats => IsPro;
    public bool CanUseFirewallNetworkBlock => IsPro;
    public bool CanSeeCrossAppConnections => IsPro;

    public event EventHandler? Changed;
}
