using System.Runtime.Versioning;
using Dallazo.Core.Mac.Interop;

namespace Dallazo.Core.Mac.Performance;

/// <summary>
/// Derives per-process CPU utilisation from deltas of <c>ri_user_time + ri_system_time</c>
/// (<c>proc_pid_rusage</c>) across successive samples. Those times are Mach absolute-time units,
/// converted with the timebase. The unit is per vCPU: one fully busy logical core is 100%, as on
/// Linux.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class ProcessPerfCache
{
    private static readonly double NanosPerUnit = SysctlNative.NanosecondsPerMachUnit();

    /// <summary>
    /// The previous sample per pid: CPU time in Mach units and the caller's timestamp in .NET ticks.
    /// </summary>
    private readonly Dictionary<int, (ulong cpuUnits, long sampledAt)> _last = new();

    /// <summary>Per-vCPU percent since the previous call for this pid, given its current rusage.</summary>
    public double SampleCpu(int pid, in LibProc.RUsageInfoV2 usage, long nowTicks)
    {
        var cpuUnits = usage.ri_user_time + usage.ri_system_time;
        // The first sample for a pid only records a baseline and reports 0.
        if (!_last.TryGetValue(pid, out var previous))
        {
            _last[pid] = (cpuUnits, nowTicks);
            return 0;
        }

        _last[pid] = (cpuUnits, nowTicks);
        var deltaWallSeconds = (nowTicks - previous.sampledAt) / (double)TimeSpan.TicksPerSecond;
        if (deltaWallSeconds <= 0 || cpuUnits < previous.cpuUnits)
        {
            return 0;
        }

        var deltaCpuSeconds = (cpuUnits - previous.cpuUnits) * NanosPerUnit / 1e9;
        return deltaCpuSeconds / deltaWallSeconds * 100.0;
    }

    public void Forget(int pid) => _last.Remove(pid);

    public void PruneNotIn(HashSet<int> seen)
    {
        foreach (var pid in _last.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _last.Remove(pid);
        }
    }
}
