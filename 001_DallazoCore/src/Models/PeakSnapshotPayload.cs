namespace Dallazo.Core.Models;

/// <summary>Self-contained post-mortem snapshot attached to a Session when a problem window opens. Plain data.</summary>
public sealed record PeakSnapshotPayload(
    int Schema,
    IReadOnlyList<LogEntry> LogTail,
    IReadOnlyList<ProcessSnapshot> ProcessTree,
    IReadOnlyList<NetworkConnectionSnapshot> Connections,
    PeakRawWindow RawWindow)
{
    /// <summary>
    /// Value to stamp into Schema when building a payload; raise it whenever this record's shape
    /// changes, so stored snapshots with older numbers can be told apart.
    /// </summary>
    public const int CurrentSchema = 1;
}

/// <summary>Raw window leading up to (and including) the problem peak. Resolution is fixed at the sampling cadence given by StepSeconds.</summary>
public sealed record PeakRawWindow(
    DateTimeOffset StartsAt,
    int StepSeconds,
    IReadOnlyList<double> Cpu,
    IReadOnlyList<long> MemoryBytes,
    IReadOnlyList<long> DiskReadBps,
    IReadOnlyList<long> DiskWriteBps,
    IReadOnlyList<long> NetSentBps,
    IReadOnlyList<long> NetReceivedBps);
