namespace Dallazo.Core.Containers;

/// <summary>
/// One reading of <c>GET /containers/{id}/stats</c> (snake_case on the wire). Counters are
/// cumulative: CPU in nanoseconds, network and block I/O in bytes. A one-shot reading leaves
/// <paramref name="PrecpuStats"/> empty.
/// </summary>
public sealed record DockerStatsPayload(
    DateTimeOffset Read,
    DockerPidsStats? PidsStats,
    DockerCpuStats? CpuStats,
    DockerCpuStats? PrecpuStats,
    DockerMemoryStats? MemoryStats,
    IReadOnlyDictionary<string, DockerNetworkStats>? Networks,
    DockerBlkioStats? BlkioStats);

public sealed record DockerPidsStats(long Current);

/// <summary>
/// <paramref name="SystemCpuUsage"/> is the host's CPU time over all CPUs.
/// </summary>
public sealed record DockerCpuStats(DockerCpuUsage? CpuUsage, long SystemCpuUsage, int OnlineCpus);

public sealed record DockerCpuUsage(long TotalUsage);

/// <summary>
/// <paramref name="Stats"/> holds the cgroup's memory.stat figures (inactive_file, cache, ...).
/// </summary>
public sealed record DockerMemoryStats(long Usage, long Limit, IReadOnlyDictionary<string, long>? Stats);

public sealed record DockerNetworkStats(long RxBytes, long TxBytes);

public sealed record DockerBlkioStats(IReadOnlyList<DockerBlkioEntry>? IoServiceBytesRecursive);

/// <summary>
/// <paramref name="Op"/> is "read", "write" and so on (capitalised under cgroup v1).
/// </summary>
public sealed record DockerBlkioEntry(string? Op, long Value);
