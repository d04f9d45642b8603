/*
 * Immutable record of one session's summarized resource figures; the nullable statistics and
 * slopes can be absent, while durations, flags and signature always hold a value.
 */
namespace Dallazo.Core.Models;

public sealed record SessionNormalizedProfile(
    double WarmUpSeconds,
    double SteadyStateSeconds,
    bool IsReliable,
    bool IsProjected,
    double? MedianCpuPercent,
    double? P95CpuPercent,
    double? MadCpuPercent,
    long? MedianMemoryBytes,
    long? P95MemoryBytes,
    long? MadMemoryBytes,
    double? MedianNetworkBps,
    double? MedianDiskBps,
    double? CpuSlopePerMinute,
    double? MemorySlopePerMinute,
    double WorkloadSignature)
{
    /// <summary>
    /// Empty has zero durations and signature, false flags, and null for every statistic and slope.
    /// </summary>
    public static readonly SessionNormalizedProfile Empty = new(
        0,
        0,
        false,
        false,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        0);
}
