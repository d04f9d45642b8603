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
    string GitBranch,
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
    string GitBranch,
    CliSessionAggregates Aggregates);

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
