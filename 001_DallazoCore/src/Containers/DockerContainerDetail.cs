namespace Dallazo.Core.Containers;

/// <summary>
/// The parts of <c>GET /containers/{id}/json</c> that are read. <paramref name="Name"/> carries
/// Docker's leading slash.
/// </summary>
public sealed record DockerContainerDetail(string Id, string? Name, DockerContainerState? State);

/// <summary>
/// <paramref name="Pid"/> is the host pid of the container's main process (0 when not running).
/// </summary>
public sealed record DockerContainerState(bool Running, int Pid, int ExitCode = 0);
