/*
 * Lists Unix socket paths where a Docker-compatible daemon may listen: the system-wide socket
 * first, then a Docker and a Podman socket under XDG_RUNTIME_DIR when it is set, with
 * DockerSocketProbe.PrependDockerHostOverride given the final list.
 */
using Dallazo.Core.Containers;
using System.Collections.Generic;

namespace Dallazo.Core.Linux.Containers;

internal sealed class LinuxDockerSocketProvider : IDockerSocketProvider
{
    public IReadOnlyList<DockerEndpoint> GetCandidates()
    {
        var endpoints = new List<DockerEndpoint>(capacity: 3)
        {
            new(DockerEndpointKind.UnixSocket, "/var/run/docker.sock")
        };

        var xdgRuntime = System.Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // Unset or empty XDG_RUNTIME_DIR leaves only the system-wide socket.
        if (!string.IsNullOrEmpty(xdgRuntime))
        {
            endpoints.Add(new DockerEndpoint(DockerEndpointKind.UnixSocket, xdgRuntime + "/docker.sock"));
            endpoints.Add(new DockerEndpoint(DockerEndpointKind.UnixSocket, xdgRuntime + "/podman/podman.sock"));
        }

        return DockerSocketProbe.PrependDockerHostOverride(endpoints);
    }
}
