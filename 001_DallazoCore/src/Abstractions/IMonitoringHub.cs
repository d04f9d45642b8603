/*
 * Per session, callers can subscribe to snapshots, read the latest one if any, or get the resource
 * history.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IMonitoringHub
{
    IDisposable Subscribe(Guid sessionId, Action<SessionSnapshot> handler);

    SessionSnapshot? TryGetLatest(Guid sessionId);

    IReadOnlyList<ResourceSnapshot> GetHistory(Guid sessionId);
}
