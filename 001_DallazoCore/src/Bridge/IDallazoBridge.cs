/*
 * Lists active bridge connections and, per monitor project id, gets the active connection or null,
 * removes it with a removedBy string, or updates its project name. Load run events are listed from
 * a sinceCreatedAt point onward.
 */
namespace Dallazo.Core.Bridge;

public interface IDallazoBridge
{
    Task<IReadOnlyList<BridgeConnection>> ListActiveConnectionsAsync(
        CancellationToken cancellationToken = default);

    Task<BridgeConnection?> GetActiveConnectionForProjectAsync(
        Guid monitorProjectId,
        CancellationToken cancellationToken = default);

    Task RemoveConnectionForProjectAsync(
        Guid monitorProjectId,
        string removedBy,
        CancellationToken cancellationToken = default);

    Task UpdateConnectionProjectNameAsync(
        Guid monitorProjectId,
        string projectName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BridgeLoadRunEvent>> ListLoadRunEventsAsync(
        DateTimeOffset sinceCreatedAt,
        CancellationToken cancellationToken = default);
}
