using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// Callers apply a profile and clear it on the same session object.
/// </summary>
public interface IThrottlingService
{
    /// <summary>
    /// Reading LastMemoryCapDowngraded after each call is needed because it resets on every Apply.
    /// </summary>
    Task ApplyAsync(IProcessSession session, ThrottlingProfile profile, CancellationToken cancellationToken = default);
    Task ClearAsync(IProcessSession session, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the last <see cref="ApplyAsync"/> call had to force <c>onFailure</c> to non-zero
    /// because the caller asked for a <c>CpuLimitPercent</c> on a Linux cgroup backend. Reset at
    /// the start of every Apply. Surface as a UI banner so users know their explicit
    /// onFailure: terminate override silently flipped to fail-soft for cgroup-capped launches.
    /// </summary>
    bool LastMemoryCapDowngraded => false;
}
