/*
 * Computes a process's CPU use as a percentage by comparing its summed kernel and user time
 * against the wall time since the previous sample for the same pid. A per-pid dictionary holds the
 * last sample. The first call for a pid only records a baseline and returns 0. Forget, PruneNotIn
 * and Reset drop baselines, so the next sample for those pids starts over.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using static Dallazo.Core.Windows.Interop.Kernel32;

namespace Dallazo.Core.Windows.Performance;

/// <summary>
/// Derives per-process CPU utilisation from kernel+user time deltas across successive
/// <see cref="GetProcessTimes"/> calls.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ProcessPerfCache
{
    /// <summary>
    /// Last sample per pid, as accumulated CPU ticks and the caller's clock ticks when sampled.
    /// </summary>
    private readonly Dictionary<int, (long cpuTicks, long sampledAt)> _last = new();
    private readonly int _cpuCount = Environment.ProcessorCount;

    public double SampleCpu(nint processHandle, int pid, long nowTicks)
    {
        // A failed query returns 0 and leaves the stored baseline unchanged.
        if (!GetProcessTimes(processHandle, out _, out _, out var kernel, out var user))
        {
            return 0;
        }

        var cpuTicks = kernel + user;
        if (!_last.TryGetValue(pid, out var previous))
        {
            _last[pid] = (cpuTicks, nowTicks);
            return 0;
        }

        var deltaCpu = cpuTicks - previous.cpuTicks;
        // Example: deltaCpu 2,000,000 over deltaWall 1,000,000 on 4 cores gives 2.0 / 4 × 100 =
        // 50%.
        var deltaWall = nowTicks - previous.sampledAt;
        _last[pid] = (cpuTicks, nowTicks);
        if (deltaWall <= 0)
        {
            return 0;
        }

        // cpuTicks are 100-ns intervals. Normalise by wall × logicalCores for 0..100%.
        return Math.Clamp((deltaCpu / (double)deltaWall) / _cpuCount * 100.0, 0, 100);
    }

    public void Forget(int pid) => _last.Remove(pid);

    public void PruneNotIn(HashSet<int> seen)
    {
        if (_last.Count == 0)
        {
            return;
        }

        // ToList copies the keys first so removal doesn't modify the dictionary while it is being
        // enumerated.
        foreach (var pid in _last.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _last.Remove(pid);
        }
    }

    public void Reset() => _last.Clear();
}
