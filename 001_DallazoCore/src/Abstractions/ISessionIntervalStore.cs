/*
 * Saves interval snapshots and loads them either for one session or for a read-only collection of
 * session ids in a single call.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ISessionIntervalStore
{
    Task SaveAsync(SessionIntervalSnapshot snapshot, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SessionIntervalSnapshot>> LoadForSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SessionIntervalSnapshot>> LoadForSessionsAsync(
        IReadOnlyCollection<Guid> sessionIds,
        CancellationToken cancellationToken = default);
}
