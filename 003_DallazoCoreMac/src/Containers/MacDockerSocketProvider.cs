using Dallazo.Core.Containers;

namespace Dallazo.Core.Mac.Containers;

/// <summary>
/// Mac <see cref="IDockerSocketProvider"/>: enumerate <c>$HOME/.docker/run/docker.sock</c>
/// (Docker Desktop / OrbStack), then <c>$HOME/.colima/default/docker.sock</c>
/// (Colima), then <c>/var/run/docker.sock</c>. A <c>DOCKER_HOST</c> override
/// is prepended by the shared probe.
/// </summary>
internal sealed class MacDockerSocketProvider : IDockerSocketProvider
{
    public IReadOnlyList<DockerEndpoint> GetCandidates()
    {
        // Order is preference: user-level sockets come before the system socket.
        var list = new List<DockerEndpoint>(3);
        var home = Environment.GetEnvironmentVariable("HOME");
        // With HOME unset or empty only the system socket is offered, rather than a path rooted at
        // nothing.
        if (!string.IsNullOrEmpty(home))
        {
            list.Add(new DockerEndpoint(DockerEndpointKind.UnixSocket, home + "/.docker/run/docker.sock"));
            list.Add(new DockerEndpoint(DockerEndpointKind.UnixSocket, home + "/.colima/default/docker.sock"));
        }

        list.Add(new DockerEndpoint(DockerEndpointKind.UnixSocket, "/var/run/docker.sock"));

        // DOCKER_HOST, if set, is put in front of these candidates.
        return DockerSocketProbe.PrependDockerHostOverride(list);
    }
}
