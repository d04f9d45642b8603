namespace Dallazo.Core.Models;

/// <summary>
/// Result of <c>IServerTemplate.PreflightAsync</c>: a plan when the template can launch, and
/// the findings either way.
/// </summary>
public sealed record ServerLaunchPreflight(LaunchPlan? Plan, IReadOnlyList<PreflightIssue> Issues)
{
    public bool CanLaunch => Plan is not null;

    public static ServerLaunchPreflight Blocked(PreflightIssue[] issues) => new(null, issues);

    public static ServerLaunchPreflight Ready(LaunchPlan plan, PreflightIssue[] issues) => new(plan, issues);
}
