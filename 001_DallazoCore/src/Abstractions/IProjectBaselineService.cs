/*
 * Summarises a project's baseline; windowSize defaults to 10, and both GPU scoring flags default
 * to false.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProjectBaselineService
{
    Task<ProjectBaselineSummary> GetSummaryAsync(
        Guid projectId,
        int windowSize = 10,
        bool scoreGpuVram = false,
        bool scoreGpuUsage = false,
        CancellationToken cancellationToken = default);
}
