/*
 * Persists projects with two deletion paths: a soft delete stamped with a UTC time, and a hard
 * delete by id. A deleted project's id can be looked up by directory as a nullable Guid, and
 * SweepDeletedAsync takes a UTC cutoff.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProjectStore
{
    Task<IReadOnlyList<Project>> LoadAllAsync(CancellationToken cancellationToken = default);

    Task<Project?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Project?> GetAnyAsync(Guid id, CancellationToken cancellationToken = default);

    Task SaveAsync(Project project, CancellationToken cancellationToken = default);

    Task SoftDeleteAsync(Guid id, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken = default);

    Task HardDeleteAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Guid?> FindDeletedIdByDirectoryAsync(string directory, CancellationToken cancellationToken = default);

    Task SweepDeletedAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default);
}
