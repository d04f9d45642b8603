namespace Dallazo.Core.Containers;

/// <summary>
/// Core default <see cref="IDockerSocketProvider"/>, superseded by the Linux and Mac providers:
/// Docker Desktop's named pipe on Windows, else the system socket; <c>DOCKER_HOST</c> first.
/// </summary>
internal sealed class DefaultDockerSocketProvider : IDockerSocketProvider
{
    public IReadOnlyList<DockerEndpoint> GetCandidates()
    {
        DockerEndpoint endpoint = OperatingSystem.IsWindows()
            ? new(DockerEndpointKind.NamedPipe, "docker_engine")
            : new(DockerEndpointKind.UnixSocket, "/var/run/docker.sock");
        return DockerSocketProbe.PrependDockerHostOverride([endpoint]);
    }
}
