/*
 * Returns a nullable long-term trend for a project, with windowDays defaulting to 30.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProjectLongTermTrendService
{
    Task<ProjectLongTermTrend?> GetTrendAsync(
        Guid projectId,
        int windowDays = 30,
        CancellationToken cancellationToken = default);
}
