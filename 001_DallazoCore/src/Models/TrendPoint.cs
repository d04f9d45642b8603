namespace Dallazo.Core.Models;

public sealed record TrendPoint(
    DateTimeOffset BucketStart,
    int SessionCount,
    double? CpuPercent,
    long? MemoryBytes,
    double? NetworkBytesPerSec,
    double? DiskBytesPerSec,
    long? GpuDedicatedVramBytes = null);
