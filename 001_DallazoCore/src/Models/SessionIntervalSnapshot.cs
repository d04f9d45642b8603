namespace Dallazo.Core.Models;

/// <summary>
/// One pre-aggregated summary-grid interval (e.g. a 1-minute row) built from that
/// interval's raw samples.
/// Avg_*/Peak_* hold each metric's average and peak over the interval:
/// GPU/CPU percent and CPU cores used are double?, memory, CPU frequency, disk and
/// network rates are long?. <see cref="SampleCount"/> is the count of raw samples
/// that fell into this interval, so averages across intervals can be weighted.
/// Null means no sample in the interval had the metric.
/// Gpu* is null for sessions that captured no GPU data — never a fake 0.
/// </summary>
public sealed record SessionIntervalSnapshot(
    Guid Id,
    Guid SessionId,
    DateTimeOffset IntervalStart,
    int IntervalSeconds,
    int SampleCount,
    double? AvgCpuPercent,
    double? PeakCpuPercent,
    long? AvgMemoryBytes,
    long? PeakMemoryBytes,
    double? AvgCpuCoresUsed,
    double? PeakCpuCoresUsed,
    long? AvgCpuFrequencyMhz,
    long? PeakCpuFrequencyMhz,
    long? AvgDiskReadBps,
    long? PeakDiskReadBps,
    long? AvgDiskWriteBps,
    long? PeakDiskWriteBps,
    long? AvgNetSentBps,
    long? PeakNetSentBps,
    long? AvgNetReceivedBps,
    long? PeakNetReceivedBps,
    double? AvgGpuPercent = null,
    double? PeakGpuPercent = null,
    long? AvgGpuDedicatedVramBytes = null,
    long? PeakGpuDedicatedVramBytes = null,
    long? AvgGpuSharedVramBytes = null,
    long? PeakGpuSharedVramBytes = null);
