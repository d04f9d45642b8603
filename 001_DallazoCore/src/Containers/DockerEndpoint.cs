namespace Dallazo.Core.Containers;

/// <summary>
/// One place the Docker daemon may listen: a Unix socket path, a named pipe name or a
/// <c>host:port</c> TCP address, according to <paramref name="Kind"/>.
/// </summary>
public sealed record DockerEndpoint(DockerEndpointKind Kind, string Address);
