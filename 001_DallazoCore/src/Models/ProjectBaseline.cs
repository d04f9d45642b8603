namespace Dallazo.Core.Models;

/// <summary>
/// Medians of a project's prior window.
/// </summary>
public sealed record ProjectBaseline(
    int WindowSize,
    int WindowCount,
    double? MedianAvgCpuPercent,
    long? MedianAvgMemoryBytes,
    double? MedianAvgNetworkBytesPerSec,
    double? MedianLaunchDurationMs,
    double AvgCpuSpikesPerSession,
    double AvgMemorySpikesPerSession,
    double AvgNetworkSpikesPerSession,
    double? MedianCpuCoresUsed = null,
    long? MedianCpuFrequencyMhz = null,
    long? MedianVramDedicatedBytes = null,
    long? MedianVramSharedBytes = null);
