/*
 * Compares selected sessions of a project, with GPU metrics off by default. Spike load is built
 * from sessions plus anomalies, and metric load from sessions plus a GPU flag; both take the
 * session list through a parameter named chronological.
 */
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Abstractions;

public interface ISessionComparisonService
{
    Task<SessionComparisonResult> GetComparisonAsync(
        Guid projectId,
        IReadOnlyList<Guid> sessionIds,
        bool includeGpu = false,
        CancellationToken cancellationToken = default);

    IReadOnlyList<SpikeComparison> BuildSpikeLoad(
        IReadOnlyList<PersistedSession> chronological,
        IReadOnlyList<Anomaly> anomalies);

    IReadOnlyList<MetricComparison> BuildMetricLoad(
        IReadOnlyList<PersistedSession> chronological,
        bool includeGpu);
}
