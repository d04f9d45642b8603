/*
 * Analyses one persisted session within a project and returns the anomalies it finds.
 */
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Abstractions;

public interface IRegressionAnalyzer
{
    Task<IReadOnlyList<Anomaly>> AnalyzeAsync(
        PersistedSession session,
        Guid projectId,
        CancellationToken cancellationToken = default);
}
