/*
 * Persists load test events by upsert and reads them back either for a project between a start and
 * an end, or as a project's list capped by limit.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ILoadTestStore
{
    Task UpsertAsync(LoadTestEvent loadTest, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LoadTestEvent>> LoadForWindowAsync(
        Guid projectId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LoadTestEvent>> LoadForProjectAsync(
        Guid projectId,
        int limit,
        CancellationToken cancellationToken = default);
}
