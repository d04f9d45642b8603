using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Linux.SystemInfo;

/// <summary>
/// Whole-machine readings for the global overlay from /proc: CPU load from the aggregate
/// <c>cpu</c> line of /proc/stat (busy share of the jiffies since the previous call), RAM from
/// /proc/meminfo, the CPU's name and clock as <see cref="LinuxSystemInfoProvider"/> reads them.
/// GPU, temperature, power and FPS readings are not given here.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxSystemMonitorSampler : ISystemMonitorSampler
{
    private readonly object _gate = new();
    private readonly Lazy<string?> _cpuName = new(() => LinuxSystemInfoProvider.ReadCpuInfo().Model);

    private long _prevIdle;
    private long _prevTotal;
    private bool _hasPrev;

    public GlobalMetricsSnapshot Sample()
    {
        var (ramTotal, ramUsed) = LinuxSystemInfoProvider.ReadMemory();
        return new GlobalMetricsSnapshot
        {
            CpuName = _cpuName.Value,
            CpuPercent = ReadCpuPercent(),
            CpuClockMhz = LinuxSystemInfoProvider.ReadFrequencies().CurrentMhz,
            RamUsedBytes = ramUsed,
            RamTotalBytes = ramTotal,
        };
    }

    private double? ReadCpuPercent()
    {
        lock (_gate)
        {
            try
            {
                // "cpu  user nice system idle iowait irq softirq steal ..." (jiffies); idle time is
                // idle + iowait.
                var line = File.ReadLines("/proc/stat").First();
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Select(f => long.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                // guest and guest_nice (fields 9 and 10) are already counted in user and nice.
                var total = fields.Take(8).Sum();
                var idle = fields[3] + (fields.Length > 4 ? fields[4] : 0);

                // The first call only sets the baseline: a load needs two readings.
                var first = !_hasPrev;
                var totalDelta = total - _prevTotal;
                var idleDelta = idle - _prevIdle;
                _prevTotal = total;
                _prevIdle = idle;
                _hasPrev = true;
                if (first || totalDelta <= 0) return null;

                return Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException or IndexOutOfRangeException)
            {
                return null;
            }
        }
    }
}
