using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Core default: regression findings are a Pro feature, registered by AddDallazoPro.
/// </summary>
public sealed class NoopRegressionAnalyzer : IRegressionAnalyzer
{
    public Task<IReadOnlyList<Anomaly>> AnalyzeAsync(PersistedSession session, Guid projectId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<Anomaly>>(Array.Empty<Anomaly>());
}
