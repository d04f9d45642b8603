/*
 * Declares the lifecycle states a session can be in and an immutable record that holds one
 * session's summary resource figures for CPU, memory, disk, network and GPU, plus launch timings.
 */
using System.Text.Json.Serialization;

namespace Dallazo.Core.Models;

/// <summary>
/// Members take the implicit values 0 to 3 in declaration order, so inserting a member before
/// Unclean changes the numbers of the members after it.
/// </summary>
public enum SessionStatus
{
    Active,
    Completed,
    Interrupted,
    Unclean,
}

/// <summary>
/// The first fourteen parameters must always be supplied, while every later one defaults to null,
/// so callers can leave launch and GPU figures unset; as a record it compares by value.
/// </summary>
public sealed record SessionAggregateStats(
    int SampleCount,
    double? PeakCpuPercent,
    double? AvgCpuPercent,
    double? P95CpuPercent,
    long? PeakMemoryBytes,
    long? AvgMemoryBytes,
    long? PeakDiskReadBps,
    long? PeakDiskWriteBps,
    long? TotalDiskReadBytes,
    long? TotalDiskWriteBytes,
    long? PeakNetSentBps,
    long? PeakNetReceivedBps,
    long? TotalNetSentBytes,
    long? TotalNetReceivedBytes,
    double? LaunchPeakCpuPercent = null,
    long? LaunchPeakMemoryBytes = null,
    int? LaunchDurationMs = null,
    int? TimeToSteadyStateMs = null,
    double? AvgCpuCoresUsed = null,
    double? PeakCpuCoresUsed = null,
    long? AvgCpuFrequencyMhz = null,
    long? PeakCpuFrequencyMhz = null,
    double? PeakGpuPercent = null,
    double? AvgGpuPercent = null,
    long? PeakGpuDedicatedVramBytes = null,
    long? AvgGpuDedicatedVramBytes = null,
    long? PeakGpuSharedVramBytes = null,
    long? AvgGpuSharedVramBytes = null,
    string? GpuAdapterName = null,
    int? LaunchTimeToReadyMs = null,
    LaunchDetectionMethod? LaunchDetectionMethod = null);
