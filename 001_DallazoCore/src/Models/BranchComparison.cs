namespace Dallazo.Core.Models;

/// <summary>Fixed-baseline comparison summary for one target branch.</summary>
public sealed record BranchComparison(
    string BaselineBranch,
    string TargetBranch,
    int BaselineSessionCount,
    int TargetSessionCount,
    bool HasEnoughData,
    ProjectHealth Health);
