/*
 * Checks project dependencies for health, either one at a time or as a list that returns one
 * result list.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IDependencyHealthChecker
{
    Task<DependencyHealth> CheckAsync(ProjectDependency dependency, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DependencyHealth>> CheckManyAsync(IReadOnlyList<ProjectDependency> dependencies, CancellationToken cancellationToken = default);
}
