/*
 * Abstracts Docker access: availability and version checks, container listing and nullable
 * inspection, start, stop and restart each reporting a bool, plus streams of stats, logs and
 * events. A separate provider lists candidate endpoints.
 */
namespace Dallazo.Core.Containers;

public interface IDockerClient
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DockerContainerSummary>> ListContainersAsync(
        bool allContainers = false,
        CancellationToken cancellationToken = default);

    Task<DockerContainerDetail?> InspectContainerAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stats come either as an async sequence read with await foreach, or as a single nullable
    /// payload from GetOneStatsAsync.
    /// </summary>
    IAsyncEnumerable<DockerStatsPayload> StreamStatsAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    Task<DockerStatsPayload?> GetOneStatsAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    Task<bool> StopContainerAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    Task<bool> StartContainerAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    Task<bool> RestartContainerAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<string> StreamLogsAsync(
        string idOrName,
        CancellationToken cancellationToken = default);

    Task<DockerVersionInfo?> GetVersionAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Events are filtered to one container id, passed as a required string.
    /// </summary>
    IAsyncEnumerable<DockerEvent> StreamEventsAsync(
        string containerIdFilter,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The endpoint transports are Unix socket, named pipe and TCP; UnixSocket is member zero and so
/// default(DockerEndpointKind).
/// </summary>
public enum DockerEndpointKind
{
    UnixSocket,
    NamedPipe,
    Tcp,
}

public interface IDockerSocketProvider
{
    IReadOnlyList<DockerEndpoint> GetCandidates();
}
