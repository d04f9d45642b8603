namespace Dallazo.Core.Containers;

/// <summary>
/// Endpoint logic shared by the platform <see cref="IDockerSocketProvider"/>s: a <c>DOCKER_HOST</c>
/// override (<c>unix://</c>, <c>npipe://</c> or <c>tcp://</c>) is tried before the well-known sockets.
/// </summary>
public static class DockerSocketProbe
{
    public const string DockerHostVariable = "DOCKER_HOST";

    /// <summary>
    /// Puts the endpoint named by <c>DOCKER_HOST</c> in front of <paramref name="candidates"/>,
    /// dropping its duplicate further down. Candidates are returned as given when the variable is
    /// unset or names a transport the client can't use (e.g. <c>ssh://</c>).
    /// </summary>
    public static IReadOnlyList<DockerEndpoint> PrependDockerHostOverride(IReadOnlyList<DockerEndpoint> candidates)
    {
        var dockerHost = Parse(Environment.GetEnvironmentVariable(DockerHostVariable));
        if (dockerHost is null)
        {
            return candidates;
        }

        var list = new List<DockerEndpoint>(candidates.Count + 1) { dockerHost };
        list.AddRange(candidates.Where(c => c != dockerHost));
        return list;
    }

    internal static DockerEndpoint? Parse(string? dockerHost)
    {
        if (string.IsNullOrWhiteSpace(dockerHost))
        {
            return null;
        }

        if (dockerHost.StartsWith("unix://", StringComparison.OrdinalIgnoreCase))
        {
            return new DockerEndpoint(DockerEndpointKind.UnixSocket, dockerHost["unix://".Length..]);
        }

        // npipe:////./pipe/docker_engine names the local pipe "docker_engine".
        if (dockerHost.StartsWith("npipe://", StringComparison.OrdinalIgnoreCase))
        {
            return new DockerEndpoint(DockerEndpointKind.NamedPipe, dockerHost[(dockerHost.LastIndexOf('/') + 1)..]);
        }

        if (dockerHost.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            return new DockerEndpoint(DockerEndpointKind.Tcp, dockerHost["tcp://".Length..].TrimEnd('/'));
        }

        return null;
    }
}
