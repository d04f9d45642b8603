namespace Dallazo.Core.Containers;

/// <summary>
/// <c>GET /version</c>: the engine's release and the newest API version it speaks.
/// </summary>
public sealed record DockerVersionInfo(string? Version, string? ApiVersion);
