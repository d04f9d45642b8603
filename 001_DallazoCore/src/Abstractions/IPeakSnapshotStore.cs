/*
 * Saves peak snapshots, loads those of one session, and counts every stored snapshot without
 * filtering by session.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IPeakSnapshotStore
{
    Task SaveAsync(PeakSnapshot snapshot, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PeakSnapshot>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<int> CountAllAsync(CancellationToken cancellationToken = default);
}
