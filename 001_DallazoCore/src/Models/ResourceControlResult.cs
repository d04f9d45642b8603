using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Models;

/// <summary>
/// What applying a project's runtime settings to its live session achieved.
/// </summary>
public sealed record ResourceControlResult(
    bool ThrottlingApplied,
    string? ThrottlingError,
    bool WorkingSetEnforcementSkipped,
    NetworkBlockState NetworkState)
{
    public bool HasWarning => !ThrottlingApplied || ThrottlingError is not null || WorkingSetEnforcementSkipped
        || NetworkState is NetworkBlockState.SoftBlocked;
}
