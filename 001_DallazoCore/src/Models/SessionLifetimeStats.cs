namespace Dallazo.Core.Models;

/// <summary>
/// Lifetime rollup across every session ever stored — not a loaded or
/// search-filtered subset: completed and failed session counts, total runtime,
/// and the average duration (null when there is none).
/// </summary>
public sealed record SessionLifetimeStats(
    int CompletedCount,
    int FailedCount,
    TimeSpan TotalRuntime,
    TimeSpan? AverageDuration)
{
    /// <summary>
    /// A zeroed instance with no average duration.
    /// </summary>
    public static SessionLifetimeStats Empty { get; } = new(0, 0, TimeSpan.Zero, null);
}
