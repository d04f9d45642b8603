using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// Persists session history. Every query returns a read-only snapshot list, so callers can't change
/// the store through the returned collection.
/// </summary>
public interface ISessionStore
{
    Task<IReadOnlyList<PersistedSession>> LoadAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the whole session. The same Id is also the key that DeleteAsync and
    /// SetExcludedFromHealthAsync use.
    /// </summary>
    Task SaveAsync(PersistedSession session, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both bounds are DateTimeOffset values, so sessions from different time zones compare by
    /// instant, not by wall-clock time.
    /// </summary>
    Task<IReadOnlyList<PersistedSession>> LoadForRangeAsync(
        DateTimeOffset since, DateTimeOffset until, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit caps the number of rows returned per project, which keeps dashboard queries
    /// bounded as history grows.
    /// </summary>
    Task<IReadOnlyList<PersistedSession>> LoadForProjectAsync(
        Guid projectId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PersistedSession>> LoadRecentAsync(
        int limit, CancellationToken cancellationToken = default);

    /// <summary>Lifetime totals across all retained sessions — for the Settings panel.</summary>
    Task<SessionLifetimeStats> GetLifetimeStatsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns how many sessions were removed, so retention sweeps can report or log a count of
    /// zero when nothing expired.
    /// </summary>
    Task<int> PruneOlderThanAsync(DateTimeOffset olderThan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks any sessions still in <see cref="SessionState.Running"/> / <see cref="SessionState.Starting"/>
    /// with <c>LaunchedAt &lt; olderThan</c> as <see cref="SessionState.Crashed"/> and stamps <c>EndedAt</c>
    /// with the supplied instant. Run on app boot to reconcile any sessions whose process event
    /// handlers never fired because the previous Dallazo instance died mid-flight (debugger stop,
    /// kill -9, etc.). Returns the number of rows updated.
    /// </summary>
    Task<int> RecoverOrphanedSessionsAsync(
        DateTimeOffset olderThan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a session as excluded (or re-included) in the project's health baseline. Drives
    /// the "Exclude from Baseline" action in the dashboard chart context menu. Excluded sessions
    /// are filtered out of <see cref="ISessionRepository.GetByProjectAsync"/> so the median
    /// and CalibratedScore math lift off them automatically.
    /// </summary>
    Task SetExcludedFromHealthAsync(Guid sessionId, bool excluded, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
