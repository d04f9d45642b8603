namespace Dallazo.Core.Models;

/// <summary>
/// Mean inter-spike interval per resource for a session, in seconds, with
/// the spike count on each axis. An average is null when there is no
/// interval to average.
/// </summary>
public sealed record SpikeIntervals(
    double? CpuAvgSeconds,
    double? MemoryAvgSeconds,
    double? NetworkAvgSeconds,
    int CpuSpikeCount,
    int MemorySpikeCount,
    int NetworkSpikeCount,
    double? GpuAvgSeconds = null,
    int GpuSpikeCount = 0);
