namespace Dallazo.Core.Models;

/// <summary>
/// One sampler tick: the session's totals, its processes and its connections.
/// </summary>
public sealed record SessionSnapshot(
    Guid SessionId,
    ResourceSnapshot Aggregate,
    IReadOnlyList<ProcessSnapshot> Processes,
    IReadOnlyList<NetworkConnectionSnapshot> Connections);
