namespace Dallazo.Core.Models;

/// <summary>
/// A project's launch pre-flight. Plan is null for projects launched through their shell command.
/// </summary>
public sealed record ProjectLaunchPreflight(LaunchPlan? Plan, IReadOnlyList<PreflightIssue> Issues, bool CanLaunch = true)
{
    public bool IsClean => CanLaunch && Issues.Count == 0;

    public bool HasErrors => Issues.Any(i => i.Severity == PreflightSeverity.Error);
}
