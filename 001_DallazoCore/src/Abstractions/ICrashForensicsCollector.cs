/*
 * Contracts for spotting resource anomalies. A factory makes one detector per session and project.
 * The detector reads each resource snapshot, with a flag saying whether the launch phase is still
 * running. A hub publishes anomalies to subscribers, and a store saves them and loads them by
 * project, session or recency.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IAnomalyDetector
{
    /// <summary>
    /// Returns a list, so one snapshot can yield several anomalies or none.
    /// </summary>
    IReadOnlyList<Anomaly> Observe(ResourceSnapshot snapshot, bool isLaunchPhase);
    void OnLaunchPhaseEnded();
}

public interface IAnomalyDetectorFactory
{
    IAnomalyDetector CreateForSession(Guid sessionId, Guid projectId);
}

public interface IAnomalyHub
{
    void Publish(Anomaly anomaly);
    IDisposable Subscribe(Action<Anomaly> handler);
}

public interface IAnomalyStore
{
    Task SaveAsync(Anomaly anomaly, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Anomaly>> LoadForProjectAsync(Guid projectId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Anomaly>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Anomaly>> LoadRecentAsync(int limit, CancellationToken cancellationToken = default);
}
