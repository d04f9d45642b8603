/*
 * Turns a launch request into a session attached to an already-running Docker container. It
 * inspects the container named in the request's container selection and throws
 * InvalidOperationException when the request has no selection, the inspect call returns null, or
 * the container's state is missing or not running. Otherwise it logs the attachment and returns a
 * ContainerProcessSession built from the request, the shared Docker client, the inspected
 * container id, the container's reported PID and this launcher's logger.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Containers;

/// <summary>
/// Launches a session backed by Docker container log streaming. Container lifecycle is externally
/// owned: starting this "process" attaches to an already-running container; stopping it detaches
/// the log stream without touching the container.
/// </summary>
public sealed class ContainerProcessLauncher : IProcessLauncher
{
    private readonly IDockerClient _docker;
    private readonly ILogger<ContainerProcessLauncher> _logger;

    public ContainerProcessLauncher(IDockerClient docker, ILogger<ContainerProcessLauncher> logger)
    {
        _docker = docker ?? throw new ArgumentNullException(nameof(docker));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only requests that carry a container selection can be served here, so a missing
        // selection fails before Docker is contacted.
        var container = request.Container
            ?? throw new InvalidOperationException(
                "ContainerProcessLauncher invoked without a ContainerSelection. This is a dispatcher routing bug.");

        var detail = await _docker.InspectContainerAsync(container.ContainerIdOrName, cancellationToken).ConfigureAwait(false);
        if (detail is null)
        {
            throw new InvalidOperationException($"Container '{container.ContainerIdOrName}' is not running or Docker is unavailable.");
        }

        // A missing State counts as not running, which also guarantees State is non-null when its
        // Pid is read below.
        if (detail.State is null or { Running: false })
        {
            throw new InvalidOperationException($"Container '{container.ContainerIdOrName}' exists but is not running.");
        }

        // Leading slashes are trimmed from the container name before it is logged.
        _logger.LogInformation("Attaching to container {Name} ({Id})", detail.Name?.TrimStart('/'), detail.Id);
        return new ContainerProcessSession(request, _docker, detail.Id, detail.State.Pid, _logger);
    }
}
