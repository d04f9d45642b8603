/*
 * Builds one snapshot of machine metrics per Sample call. CPU load comes from the change between
 * two GetSystemTimes readings, and physical memory from GlobalMemoryStatusEx. Frame rate comes
 * from the injected sampler, and CPU/GPU extras from a cached sensor sample that a background task
 * refreshes, so Sample never waits on the sensors. GPU entries merge DXGI adapters with sensor
 * readings matched by name. The CPU name and adapter list are probed once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Win32;
using Dallazo.Core.Windows.Gpu;
using Dallazo.Core.Windows.Sensors;

namespace Dallazo.Core.Windows.SystemInfo;

/// <summary>
/// CPU / RAM / FPS fara WMI. LHM sensors provide GPU + CPU extras cu cache non-blocant.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsSystemMonitorSampler : ISystemMonitorSampler
{
    /// <summary>
    /// Field order must match the native structure, because GlobalMemoryStatusEx fills it by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Returns cumulative idle, kernel and user times for all processors, and kernel time includes
    /// idle time.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    private readonly WindowsHardwareSensors _sensors;
    private readonly IFrameRateSampler _fps;
    /// <summary>
    /// _gate keeps the previous CPU counters read and replaced as one step, and _sensorLock guards
    /// the cached sensor fields.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _sensorLock = new();

    /// <summary>
    /// A cached sample at least this many milliseconds old triggers a new background read.
    /// </summary>
    private const long SensorRefreshMs = 900;
    private WindowsHardwareSensors.Sample _cachedSensors;
    private bool _hasCachedSensors;
    private long _lastSensorMs;
    /// <summary>
    /// volatile so that the reset in the background task's finally block is visible to later Sample
    /// calls on other threads.
    /// </summary>
    private volatile bool _sensorRefreshRunning;

    /// <summary>
    /// These hold the counters from the previous GetSystemTimes call, and _hasPrev stays false
    /// until a baseline exists.
    /// </summary>
    private long _prevIdle;
    private long _prevKernel;
    private long _prevUser;
    private bool _hasPrev;

    public WindowsSystemMonitorSampler(WindowsHardwareSensors sensors, IFrameRateSampler fps)
    {
        _sensors = sensors;
        _fps = fps;
    }

    public GlobalMetricsSnapshot Sample()
    {
        var cpuPct = ReadCpuPercent();
        var (ramUsed, ramTotal) = ReadRam();
        // Sensori blocanti (LHM Update/IPC: GPU vendor tools, motherboard, disk) NU se
        // citesc niciodata in robul UI: intoarcem cel mai recent esantion cache-uit si
        // reimprospatam in fundal. Evita freeze-ul de ~1-2 s al UI-ului Windows.
        var sensors = ReadSensorsNonBlocking();

        return new GlobalMetricsSnapshot
        {
            CpuName = CpuName(),
            CpuPercent = cpuPct,
            CpuTempC = sensors.CpuTempC,
            CpuPowerW = sensors.CpuPackagePowerWatts,
            CpuClockMhz = sensors.CpuClockMhz,
            Gpus = BuildGpus(sensors.Gpus),
            RamUsedBytes = ramUsed,
            RamTotalBytes = ramTotal,
            Fps = ReadFps()
        };
    }

    /// <summary>
    /// If DXGI lists adapters, each adapter becomes one entry enriched by a name-matched sensor
    /// reading, and unmatched readings are appended afterwards. With no adapters, entries come from
    /// the sensor readings alone.
    /// </summary>
    private IReadOnlyList<GpuMetric> BuildGpus(IReadOnlyList<WindowsHardwareSensors.GpuReading>? lhm)
    {
        var dxgi = DxgiAdapters();
        var list = new List<GpuMetric>();
        var matchedLhm = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A strict greater-than means the first adapter wins a tie for the largest dedicated
        // memory.
        long maxVram = 0;
        string? dedName = null;
        foreach (var a in dxgi)
            if (a.DedicatedVideoMemory > maxVram)
            {
                maxVram = a.DedicatedVideoMemory;
                dedName = a.Name;
            }

        // 256L << 20 is 268,435,456 bytes (256 MiB). If the largest adapter reports 128 MiB, no
        // adapter is marked dedicated.
        var hasDedicated = maxVram >= 256L << 20;

        if (dxgi.Count > 0)
        {
            foreach (var a in dxgi)
            {
                var m = MatchLhm(lhm, a.Name);
                if (m?.Name is { } mName)
                    matchedLhm.Add(mName);
                // The sensor VRAM total is preferred, and the DXGI dedicated memory fills in when
                // that total is missing or not positive.
                var vramTotal = m?.VramTotalBytes;
                if (vramTotal is null or <= 0 && a.DedicatedVideoMemory > 0)
                    vramTotal = a.DedicatedVideoMemory;

                // The flag is decided by name, so every adapter whose name equals dedName gets it.
                bool isDed = hasDedicated && NameEquals(a.Name, dedName);
                list.Add(new GpuMetric(a.Name, isDed,
                    m?.LoadPercent, m?.TempC,
                    m?.VramUsedBytes, vramTotal)
                {
                    CoreClockMhz = m?.CoreClockMhz,
                    MemoryClockMhz = m?.MemoryClockMhz,
                    PowerW = m?.PowerW
                });
            }

            if (lhm != null)
            {
                // Sensor readings that no DXGI adapter matched are appended as
                // non-dedicated, so a GPU seen only by the sensors still shows up.
                foreach (var reading in lhm)
                {
                    // A reading is skipped when its name equals an entry already listed or a name
                    // returned by MatchLhm; both checks ignore case.
                    if (ContainsName(list, reading.Name) || matchedLhm.Contains(reading.Name))
                        continue;
                    list.Add(FromReading(reading, isDedicated: false));
                }
            }

            return list;
        }

        // With no DXGI adapters, the same 256 MiB rule is applied to the VRAM totals reported by
        // the sensors.
        if (lhm != null)
        {
            long maxSensorVram = 0;
            string? largestSensorGpuName = null;
            foreach (var reading in lhm)
            {
                if (reading.VramTotalBytes is { } vt && vt > maxSensorVram)
                {
                    maxSensorVram = vt;
                    largestSensorGpuName = reading.Name;
                }
            }

            foreach (var reading in lhm)
            {
                bool isDed = maxSensorVram >= 256L << 20 && NameEquals(reading.Name, largestSensorGpuName);
                list.Add(FromReading(reading, isDed));
            }
        }

        return list;
    }

    private static GpuMetric FromReading(WindowsHardwareSensors.GpuReading g, bool isDedicated) =>
        new(g.Name, isDedicated, g.LoadPercent, g.TempC, g.VramUsedBytes, g.VramTotalBytes)
        {
            CoreClockMhz = g.CoreClockMhz,
            MemoryClockMhz = g.MemoryClockMhz,
            PowerW = g.PowerW
        };

    /// <summary>
    /// Returns the first reading whose name equals the adapter name, or where either name contains
    /// the other, ignoring case. The same reading can therefore match several adapters.
    /// </summary>
    private static WindowsHardwareSensors.GpuReading? MatchLhm(
        IReadOnlyList<WindowsHardwareSensors.GpuReading>? lhm,
        string adapterName)
    {
        if (lhm == null) return null;
        foreach (var gr in lhm)
        {
            if (NameEquals(gr.Name, adapterName) ||
                gr.Name.Contains(adapterName, StringComparison.OrdinalIgnoreCase) ||
                adapterName.Contains(gr.Name, StringComparison.OrdinalIgnoreCase))
                return gr;
        }

        return null;
    }

    private static bool ContainsName(List<GpuMetric> list, string name)
    {
        foreach (var m in list)
            if (NameEquals(m.Name, name))
                return true;
        return false;
    }

    private static bool NameEquals(string a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides under the lock whether the cache is missing or stale, and starts a background read
    /// unless one is flagged as running. It then returns the cache at once. E.g. with the last read
    /// at 10,000 ms and now at 10,950 ms, 950 ≥ 900 starts a refresh, but this call still returns
    /// the 10,000 ms sample.
    /// </summary>
    private WindowsHardwareSensors.Sample ReadSensorsNonBlocking()
    {
        long now = Environment.TickCount64;
        bool refresh;
        lock (_sensorLock)
            refresh = !_hasCachedSensors || now - _lastSensorMs >= SensorRefreshMs;

        if (refresh && !_sensorRefreshRunning)
        {
            _sensorRefreshRunning = true;
            _ = Task.Run(() =>
            {
                try
                {
                    // If Read throws, the old sample and timestamp stay, so the next call starts
                    // another refresh immediately.
                    var fresh = _sensors.Read();
                    lock (_sensorLock)
                    {
                        _cachedSensors = fresh;
                        // The timestamp is taken after the read finishes, so the interval counts
                        // from completion.
                        _lastSensorMs = Environment.TickCount64;
                        _hasCachedSensors = true;
                    }
                }
                catch { /* LHM/WMI busy — pastreaza cache-ul vechi */ }
                finally { _sensorRefreshRunning = false; }
            });
        }

        // Until the first read completes, this returns the default Sample.
        lock (_sensorLock)
            return _cachedSensors;
    }

    private double? ReadFps()
    {
        // Any exception from the frame-rate sampler becomes null, so the rest of the snapshot is
        // still produced.
        try { return _fps.CurrentFps; }
        catch { return null; }
    }

    private double? ReadCpuPercent()
    {
        lock (_gate)
        {
            try
            {
                if (!GetSystemTimes(out var idle, out var kernel, out var user))
                    return null;

                // The first call only stores a baseline and reports null, because a percentage
                // needs two readings.
                if (!_hasPrev)
                {
                    _prevIdle = idle;
                    _prevKernel = kernel;
                    _prevUser = user;
                    _hasPrev = true;
                    return null;
                }

                var idleDelta = idle - _prevIdle;
                var kernelDelta = kernel - _prevKernel;
                var userDelta = user - _prevUser;
                _prevIdle = idle;
                _prevKernel = kernel;
                _prevUser = user;

                // Kernel time already contains idle time, so kernel+user is the total time and
                // total minus idle is busy time. E.g. idle 600, kernel 800 and user 200 give total
                // 1000, busy 400, 40%.
                var total = kernelDelta + userDelta;
                // The result is null instead of a division when no time has passed or the counters
                // went backwards.
                if (total <= 0)
                    return null;

                var busy = total - idleDelta;
                return Math.Clamp(100.0 * busy / total, 0, 100);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Used memory is total minus available physical memory, floored at 0. E.g. 16 GiB total with 6
    /// GiB available gives 10 GiB used, and a failed call gives (null, null).
    /// </summary>
    internal static (long? used, long? total) ReadRam()
    {
        try
        {
            // dwLength must hold the struct size before the call.
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref ms))
                return (null, null);

            var total = (long)ms.ullTotalPhys;
            var avail = (long)ms.ullAvailPhys;
            return (Math.Max(0, total - avail), total);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Probes only on the first call. After a failed probe it keeps returning an empty list without
    /// retrying.
    /// </summary>
    private IReadOnlyList<WindowsGpuAdapterResolver.AdapterMemory> DxgiAdapters()
    {
        if (_dxgiProbed)
            return _dxgiAdapters ?? Array.Empty<WindowsGpuAdapterResolver.AdapterMemory>();

        _dxgiProbed = true;
        try
        {
            _dxgiAdapters = new WindowsGpuAdapterResolver().Adapters;
        }
        catch
        {
            _dxgiAdapters = null;
        }

        return _dxgiAdapters ?? Array.Empty<WindowsGpuAdapterResolver.AdapterMemory>();
    }

    /// <summary>
    /// Reads processor 0's name from the registry once. A missing, empty or failing value is cached
    /// as null and not retried.
    /// </summary>
    private string? CpuName()
    {
        if (_cpuNameProbed)
            return _cpuName;

        _cpuNameProbed = true;
        try
        {
            _cpuName = (Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString", null) as string)?.Trim();
            if (string.IsNullOrEmpty(_cpuName))
                _cpuName = null;
        }
        catch
        {
            _cpuName = null;
        }

        return _cpuName;
    }

    /// <summary>
    /// The *Probed flags record that a probe ran, even when its cached result is null.
    /// </summary>
    private IReadOnlyList<WindowsGpuAdapterResolver.AdapterMemory>? _dxgiAdapters;
    private bool _dxgiProbed;
    private string? _cpuName;
    private bool _cpuNameProbed;
}
