using Dallazo.Core.Performance;

namespace Dallazo.Core.Models;

/// <summary>
/// One process of a session's tree at a sample.
/// </summary>
public sealed record ProcessSnapshot(
    int Pid,
    string Name,
    double CpuPercent,
    long WorkingSetBytes,
    int ThreadCount,
    int ParentPid,
    long PrivateWorkingSetBytes,
    ProcessRole Role);
