/*
 * FixedClock gives a constant UtcNow to the services under test, and Runs builds finished sessions
 * whose aggregates all derive from one CPU figure, a memory size and a duration. Each call to Run
 * makes a session with a new id that ends the given number of seconds after it starts, with exit
 * code 0.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Tests.Stats;

/// <summary>
/// UtcNow is captured once at construction and never advances.
/// </summary>
internal sealed class FixedClock(DateTimeOffset now) : ISystemClock
{
    public DateTimeOffset UtcNow { get; } = now;
}

/// <summary>Builds finished sessions with the aggregates the scorer reads.</summary>
internal static class Runs
{
    /// <summary>
    /// One launch request shared by every built session.
    /// </summary>
    private static readonly LaunchRequest Request = new(
        "app", Array.Empty<string>(), null, null, null, false, true, LaunchSource.Gui);

    /// <summary>
    /// Defaults give 500 MB of memory over a 600-second run with no branch and no VRAM.
    /// </summary>
    public static PersistedSession Run(
        Guid projectId,
        DateTimeOffset startedAt,
        double cpu,
        long memoryBytes = 500L * 1024 * 1024,
        int seconds = 600,
        string? branch = null,
        long? vramBytes = null) =>
        new(Guid.NewGuid(), "run", Request, startedAt, startedAt.AddSeconds(seconds), 0,
            ThrottlingProfile.Unlimited, projectId,
            Aggregates(cpu, memoryBytes, seconds, vramBytes), GitBranch: branch);

    /// <summary>
    /// Peak CPU is cpu + 10 and P95 cpu + 5, so 30% gives 40 and 35; totals are 1000 and 2000 bytes
    /// per second times seconds, so 600 s gives 600000 and 1200000 bytes; launch is always 2000 ms.
    /// </summary>
    public static SessionAggregateStats Aggregates(double cpu, long memoryBytes, int seconds, long? vramBytes = null) =>
        new(
            SampleCount: seconds,
            PeakCpuPercent: cpu + 10,
            AvgCpuPercent: cpu,
            P95CpuPercent: cpu + 5,
            PeakMemoryBytes: memoryBytes + 10L * 1024 * 1024,
            AvgMemoryBytes: memoryBytes,
            PeakDiskReadBps: 0,
            PeakDiskWriteBps: 0,
            TotalDiskReadBytes: 1000L * seconds,
            TotalDiskWriteBytes: 1000L * seconds,
            PeakNetSentBps: 0,
            PeakNetReceivedBps: 0,
            TotalNetSentBytes: 2000L * seconds,
            TotalNetReceivedBytes: 2000L * seconds,
            LaunchDurationMs: 2000,
            AvgGpuDedicatedVramBytes: vramBytes,
            PeakGpuDedicatedVramBytes: vramBytes);
}
