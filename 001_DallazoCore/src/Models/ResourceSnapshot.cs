namespace Dallazo.Core.Models;

/// <summary>
/// One sample of a session's resources. CpuPercent is of the whole machine (0..100);
/// CpuCoresUsed is the same figure in cores.
/// </summary>
public sealed record ResourceSnapshot(
    DateTimeOffset Timestamp,
    double CpuPercent,
    long WorkingSetBytes,
    long PrivateBytes,
    long DiskReadBytesPerSec,
    long DiskWriteBytesPerSec,
    long NetworkSentBytesPerSec,
    long NetworkReceivedBytesPerSec,
    int ProcessCount,
    int ThreadCount,
    int HandleCount,
    long PrivateWorkingSetBytes,
    double CpuCoresUsed,
    long CpuFrequencyMhz = 0,
    double GpuPercent = 0,
    long GpuDedicatedVramBytes = 0,
    long GpuSharedVramBytes = 0,
    bool GpuSupported = false,
    string? GpuAdapterName = null,
    bool GpuVramSupported = false);
