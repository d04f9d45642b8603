/*
 * Builds a project trend for the chosen TrendBucket, with sessionLimit defaulting to 1000.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProjectTrendService
{
    Task<ProjectTrend> GetTrendAsync(
        Guid projectId,
        TrendBucket bucket,
        int sessionLimit = 1000,
        CancellationToken cancellationToken = default);
}
