namespace Dallazo.Core.Models;

/// <summary>
/// The regression verdict of a project's latest session against its prior window.
/// </summary>
public sealed record ProjectHealth(
    ProjectHealthStatus Status,
    string SummaryKey,
    double PrimaryImpactPercent,
    IReadOnlyList<MetricImpact> Impacts,
    double? CpuDeltaPercent,
    double? MemoryDeltaPercent,
    double? NetworkDeltaPercent,
    double? LaunchMsDeltaPercent,
    ProjectHealthConfidence Confidence,
    int WindowCount,
    double? LatestCpuPercent = null,
    double? BaselineCpuPercent = null,
    long? LatestCpuFreqMhz = null,
    long? BaselineCpuFreqMhz = null,
    long? LatestMemoryBytes = null,
    long? BaselineMemoryBytes = null,
    double? LatestNetworkBytesPerSec = null,
    double? BaselineNetworkBytesPerSec = null,
    double? LatestDiskBytesPerSec = null,
    double? BaselineDiskBytesPerSec = null,
    double? DiskDeltaPercent = null,
    double? LatestSessionDurationSeconds = null,
    double? PriorMedianDurationSeconds = null,
    double AverageWeight = 1.0,
    ConfidenceReport? ConfidenceReport = null,
    PriorSelectionReport? Selection = null,
    VerdictRollup? Rollup = null,
    double? VramDeltaPercent = null,
    long? LatestVramBytes = null,
    long? BaselineVramBytes = null,
    double? VramUsageDeltaPercent = null,
    double? LatestVramUsagePercent = null,
    double? BaselineVramUsagePercent = null);
