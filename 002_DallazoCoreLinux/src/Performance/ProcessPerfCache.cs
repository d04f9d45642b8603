using System.Runtime.Versioning;
using Dallazo.Core.Linux.Interop;

namespace Dallazo.Core.Linux.Performance;

/// <summary>
/// Derives per-process CPU utilisation from utime+stime deltas in <c>/proc/&lt;pid&gt;/stat</c>
/// across successive samples. The unit is per vCPU: one fully busy logical core is 100%, so a
/// process tree's sum goes through <c>SessionCpuPercent.FromPerVcpu</c> for the machine-wide
/// figure, and divided by 100 gives cores used.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class ProcessPerfCache
{
    /// <summary>Kernel clock ticks per second (USER_HZ); 100 on every mainstream kernel.</summary>
    private static readonly long ClockTicksPerSecond = ReadClockTicks();

    /// <summary>
    /// This holds the previous sample per pid: utime+stime in clock ticks and the caller's
    /// timestamp in .NET ticks.
    /// </summary>
    private readonly Dictionary<int, (long cpuTicks, long sampledAt)> _last = new();

    public double SampleCpu(int pid, long nowTicks)
    {
        // If the stat read fails, no new baseline is stored.
        if (ProcFs.TryReadCpuTimes(pid) is not { } times)
        {
            return 0;
        }

        var cpuTicks = times.Utime + times.Stime;
        // The first sample for a pid only records a baseline and reports 0.
        if (!_last.TryGetValue(pid, out var previous))
        {
            _last[pid] = (cpuTicks, nowTicks);
            return 0;
        }

        var deltaCpuSeconds = (cpuTicks - previous.cpuTicks) / (double)ClockTicksPerSecond;
        var deltaWallSeconds = (nowTicks - previous.sampledAt) / (double)TimeSpan.TicksPerSecond;
        _last[pid] = (cpuTicks, nowTicks);
        if (deltaWallSeconds <= 0 || deltaCpuSeconds < 0)
        {
            return 0;
        }

        return deltaCpuSeconds / deltaWallSeconds * 100.0;
    }

    public void Forget(int pid) => _last.Remove(pid);

    public void PruneNotIn(HashSet<int> seen)
    {
        // The keys are copied with ToList because removing entries while enumerating the
        // dictionary would throw.
        foreach (var pid in _last.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _last.Remove(pid);
        }
    }

    private static long ReadClockTicks()
    {
        try
        {
            var hz = LibcNative.Sysconf(LibcNative._SC_CLK_TCK);
            return hz > 0 ? hz : 100;
        }
        catch
        {
            return 100;
        }
    }
}
