namespace Dallazo.Core.Containers;

/// <summary>
/// One entry of <c>GET /containers/json</c>. <paramref name="Names"/> carry Docker's leading
/// slash; <paramref name="State"/> is e.g. "running" or "exited", <paramref name="Status"/> the
/// human text ("Up 5 minutes").
/// </summary>
public sealed record DockerContainerSummary(
    string Id,
    IReadOnlyList<string>? Names,
    string? Image,
    string? State,
    string? Status,
    IReadOnlyDictionary<string, string>? Labels);
