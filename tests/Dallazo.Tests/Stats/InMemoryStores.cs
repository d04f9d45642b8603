using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Tests.Stats;

// Small in-memory stores for the Stats tests, in place of the SQLite stores (issue 3).

internal sealed class InMemorySessionStore : ISessionStore
{
    private readonly List<PersistedSession> _rows = new();

    public Task<IReadOnlyList<PersistedSession>> LoadAllAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PersistedSession>>(_rows.ToList());

    public Task SaveAsync(PersistedSession session, CancellationToken cancellationToken = default)
    {
        _rows.RemoveAll(s => s.Id == session.Id);
        _rows.Add(session);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        _rows.RemoveAll(s => s.Id == id);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<PersistedSession>> LoadForRangeAsync(
        DateTimeOffset since, DateTimeOffset until, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PersistedSession>>(
            _rows.Where(s => s.StartedAt >= since && s.StartedAt < until).OrderByDescending(s => s.StartedAt).ToList());

    public Task<IReadOnlyList<PersistedSession>> LoadForProjectAsync(
        Guid projectId, int limit, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PersistedSession>>(
            _rows.Where(s => s.ProjectId == projectId).OrderByDescending(s => s.StartedAt).Take(limit).ToList());

    public Task<IReadOnlyList<PersistedSession>> LoadRecentAsync(int limit, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PersistedSession>>(_rows.OrderByDescending(s => s.StartedAt).Take(limit).ToList());

    public Task<SessionLifetimeStats> GetLifetimeStatsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(SessionLifetimeStats.Empty);

    public Task<int> PruneOlderThanAsync(DateTimeOffset olderThan, CancellationToken cancellationToken = default) =>
        Task.FromResult(_rows.RemoveAll(s => s.StartedAt < olderThan));

    public Task<int> RecoverOrphanedSessionsAsync(DateTimeOffset olderThan, CancellationToken cancellationToken = default) =>
        Task.FromResult(0);
}

internal sealed class InMemoryAnomalyStore : IAnomalyStore
{
    private readonly List<Anomaly> _rows = new();

    public Task SaveAsync(Anomaly anomaly, CancellationToken cancellationToken = default)
    {
        _rows.Add(anomaly);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Anomaly>> LoadForProjectAsync(Guid projectId, int limit, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<Anomaly>>(_rows.Where(a => a.ProjectId == projectId).Take(limit).ToList());

    public Task<IReadOnlyList<Anomaly>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<Anomaly>>(_rows.Where(a => a.SessionId == sessionId).ToList());

    public Task<IReadOnlyList<Anomaly>> LoadRecentAsync(int limit, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<Anomaly>>(_rows.Take(limit).ToList());
}

internal sealed class InMemoryIntervalStore : ISessionIntervalStore
{
    private readonly List<SessionIntervalSnapshot> _rows = new();

    public Task SaveAsync(SessionIntervalSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        _rows.Add(snapshot);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SessionIntervalSnapshot>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SessionIntervalSnapshot>>(_rows.Where(r => r.SessionId == sessionId).ToList());

    public Task<IReadOnlyList<SessionIntervalSnapshot>> LoadForSessionsAsync(
        IReadOnlyCollection<Guid> sessionIds, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SessionIntervalSnapshot>>(_rows.Where(r => sessionIds.Contains(r.SessionId)).ToList());
}

internal sealed class InMemoryPeakSnapshotStore : IPeakSnapshotStore
{
    private readonly List<PeakSnapshot> _rows = new();

    public Task SaveAsync(PeakSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        _rows.Add(snapshot);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<PeakSnapshot>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PeakSnapshot>>(_rows.ToList());

    public Task<int> CountAllAsync(CancellationToken cancellationToken = default) => Task.FromResult(_rows.Count);
}

internal sealed class FixedClock(DateTimeOffset now) : ISystemClock
{
    public DateTimeOffset UtcNow { get; } = now;
}

/// <summary>Builds finished sessions with the aggregates the scorer reads.</summary>
internal static class Runs
{
    private static readonly LaunchRequest Request = new(
        "app", Array.Empty<string>(), null, null, null, false, true, LaunchSource.Gui);

    public static PersistedSession Run(
        Guid projectId,
        DateTimeOffset startedAt,
        double cpu,
        long memoryBytes = 500L * 1024 * 1024,
        int seconds = 600,
        string? branch = null,
        long? vramBytes = null) =>
        new(Guid.NewGuid(), "run", Request, startedAt, startedAt.AddSeconds(seconds), 0,
            ThrottlingProfile.Unlimited, projectId,
            Aggregates(cpu, memoryBytes, seconds, vramBytes), GitBranch: branch);

    public static SessionAggregateStats Aggregates(double cpu, long memoryBytes, int seconds, long? vramBytes = null) =>
        new(
            SampleCount: seconds,
            PeakCpuPercent: cpu + 10,
            AvgCpuPercent: cpu,
            P95CpuPercent: cpu + 5,
            PeakMemoryBytes: memoryBytes + 10L * 1024 * 1024,
            AvgMemoryBytes: memoryBytes,
            PeakDiskReadBps: 0,
            PeakDiskWriteBps: 0,
            TotalDiskReadBytes: 1000L * seconds,
            TotalDiskWriteBytes: 1000L * seconds,
            PeakNetSentBps: 0,
            PeakNetReceivedBps: 0,
            TotalNetSentBytes: 2000L * seconds,
            TotalNetReceivedBytes: 2000L * seconds,
            LaunchDurationMs: 2000,
            AvgGpuDedicatedVramBytes: vramBytes,
            PeakGpuDedicatedVramBytes: vramBytes);
}
