/*
 * Defines immutable records that System.Text.Json reads and writes under fixed camelCase property
 * names: a session summary, a single resource reading, and per-session statistics. The [property:]
 * target puts each JsonPropertyName on the generated property rather than the constructor
 * parameter, so the names hold in both directions. LastSessionData nests SessionAggregatesData,
 * while ResourceSampleData is not referenced by the other two.
 */
using System.Text.Json.Serialization;

namespace Dallazo.Cli.Json;

/// <summary>
/// ExitedAt, ExitCode, DurationMs and GitBranch are nullable, so a session with no recorded exit or
/// branch can still be represented.
/// </summary>
public sealed record LastSessionData(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("startedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("exitedAt")] DateTimeOffset? ExitedAt,
    [property: JsonPropertyName("exitCode")] int? ExitCode,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("manuallyStopped")] bool ManuallyStopped,
    [property: JsonPropertyName("wasOrphaned")] bool WasOrphaned,
    [property: JsonPropertyName("durationMs")] long? DurationMs,
    [property: JsonPropertyName("gitBranch")] string? GitBranch,
    [property: JsonPropertyName("aggregates")] SessionAggregatesData Aggregates);

/// <summary>
/// Holds one timestamped reading; no range checks exist, so negative or out-of-range values pass
/// through serialization unchanged.
/// </summary>
public sealed record ResourceSampleData(
    [property: JsonPropertyName("timestamp")] DateTimeOffset Timestamp,
    [property: JsonPropertyName("cpuPercent")] double CpuPercent,
    [property: JsonPropertyName("memoryBytes")] long MemoryBytes,
    [property: JsonPropertyName("diskReadBps")] long DiskReadBps,
    [property: JsonPropertyName("diskWriteBps")] long DiskWriteBps,
    [property: JsonPropertyName("netSentBps")] long NetSentBps,
    [property: JsonPropertyName("netReceivedBps")] long NetReceivedBps);

/// <summary>
/// SampleCount is non-nullable while every statistic is nullable, so a session with zero samples
/// can carry a count of 0 with null statistics; nothing here ties the count to the values.
/// </summary>
public sealed record SessionAggregatesData(
    [property: JsonPropertyName("sampleCount")] int SampleCount,
    [property: JsonPropertyName("avgCpuPercent")] double? AvgCpuPercent,
    [property: JsonPropertyName("peakCpuPercent")] double? PeakCpuPercent,
    [property: JsonPropertyName("p95CpuPercent")] double? P95CpuPercent,
    [property: JsonPropertyName("avgMemoryBytes")] long? AvgMemoryBytes,
    [property: JsonPropertyName("peakMemoryBytes")] long? PeakMemoryBytes,
    [property: JsonPropertyName("peakDiskReadBps")] long? PeakDiskReadBps,
    [property: JsonPropertyName("peakDiskWriteBps")] long? PeakDiskWriteBps,
    [property: JsonPropertyName("totalDiskReadBytes")] long? TotalDiskReadBytes,
    [property: JsonPropertyName("totalDiskWriteBytes")] long? TotalDiskWriteBytes,
    [property: JsonPropertyName("peakNetSentBps")] long? PeakNetSentBps,
    [property: JsonPropertyName("peakNetReceivedBps")] long? PeakNetReceivedBps,
    [property: JsonPropertyName("totalNetSentBytes")] long? TotalNetSentBytes,
    [property: JsonPropertyName("totalNetReceivedBytes")] long? TotalNetReceivedBytes);
