using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.Models;

namespace Dallazo.Core.Mac.SystemInfo;

/// <summary>
/// Whole-machine readings for the global overlay: CPU load from the Mach host's CPU tick counters
/// (busy share of the ticks since the previous call), the CPU's name and the installed memory from
/// sysctl. Used memory, GPU, temperature, power and FPS readings are not given here.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacSystemMonitorSampler : ISystemMonitorSampler
{
    private const int HostCpuLoadInfo = 3;
    private const int CpuStateCount = 4;

    private readonly object _gate = new();
    private readonly Lazy<string?> _cpuName = new(() => SysctlNative.TryGetString("machdep.cpu.brand_string"));
    private readonly Lazy<long?> _memory = new(() => SysctlNative.TryGetInt64("hw.memsize"));
    private long _prevBusy;
    private long _prevTotal;
    private bool _hasPrev;

    [DllImport("libc")]
    private static extern uint mach_host_self();

    [DllImport("libc")]
    private static extern int host_statistics(uint host, int flavor, [Out] uint[] info, ref int count);

    public GlobalMetricsSnapshot Sample() => new()
    {
        CpuName = _cpuName.Value,
        CpuPercent = ReadCpuPercent(),
        RamTotalBytes = _memory.Value,
    };

    private double? ReadCpuPercent()
    {
        lock (_gate)
        {
            // user, system, idle, nice ticks summed over all cores.
            var ticks = new uint[CpuStateCount];
            var count = CpuStateCount;
            if (host_statistics(mach_host_self(), HostCpuLoadInfo, ticks, ref count) != 0) return null;

            long busy = (long)ticks[0] + ticks[1] + ticks[3];
            long total = busy + ticks[2];
            // The first call only sets the baseline: a load needs two readings.
            var first = !_hasPrev;
            var totalDelta = total - _prevTotal;
            var busyDelta = busy - _prevBusy;
            _prevBusy = busy;
            _prevTotal = total;
            _hasPrev = true;
            if (first || totalDelta <= 0) return null;
            return Math.Clamp(100.0 * busyDelta / totalDelta, 0, 100);
        }
    }
}
