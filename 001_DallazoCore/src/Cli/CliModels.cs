using System;

namespace Dallazo.Core.Cli;

/// <summary>
/// A project entry as exposed to the CLI, with a running flag.
/// </summary>
public sealed record CliProjectInfo(
    string Id,
    string Name,
    string Directory,
    string LaunchCommand,
    bool IsRunning,
    string? SessionId);

/// <summary>
/// Information about the project's currently running session, with the latest sampled resources.
/// </summary>
public sealed record CliCurrentSessionInfo(
    string SessionId,
    DateTimeOffset StartedAt,
    long DurationMs,
    string? GitBranch,
    CliResourceSample? LatestSample);

/// <summary>
/// Summary of the most recent (ended) session.
/// </summary>
public sealed record CliLastSessionInfo(
    string SessionId,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    int? ExitCode,
    string Outcome,
    bool ManuallyStopped,
    bool WasOrphaned,
    long? DurationMs,
    string? GitBranch,
    CliSessionAggregates? Aggregates);

/// <summary>
/// One periodic resource-usage sample for a session.
/// </summary>
public sealed record CliResourceSample(
    DateTimeOffset Timestamp,
    double CpuPercent,
    long MemoryBytes,
    long DiskReadBps,
    long DiskWriteBps,
    long NetSentBps,
    long NetReceivedBps);


/// <summary>
/// A session's summary figures; null where no sample carried the figure.
/// </summary>
public sealed record CliSessionAggregates(
    int SampleCount,
    double? AvgCpuPercent,
    double? PeakCpuPercent,
    double? P95CpuPercent,
    long? AvgMemoryBytes,
    long? PeakMemoryBytes,
    long? PeakDiskReadBps,
    long? PeakDiskWriteBps,
    long? TotalDiskReadBytes,
    long? TotalDiskWriteBytes,
    long? PeakNetSentBps,
    long? PeakNetReceivedBps,
    long? TotalNetSentBytes,
    long? TotalNetReceivedBytes);

/// <summary>
/// One check of <c>dallazo verify</c>: its name (<c>exit_code</c>, <c>max_cpu_percent</c>, ...), its
/// status (<c>pass</c> / <c>fail</c> / <c>inconclusive</c>), a readable detail, and the limit and
/// observed value when the check has them.
/// </summary>
public sealed record CliVerifyCheckResult(
    string Name,
    string Status,
    string Detail,
    double? Limit = null,
    double? Observed = null);
