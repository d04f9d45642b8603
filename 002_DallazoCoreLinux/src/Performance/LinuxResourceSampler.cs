using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Interop;
using Dallazo.Core.Linux.Throttling;
using Dallazo.Core.Models;
using Dallazo.Core.Performance;
using Dallazo.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Performance;

/// <summary>
/// Cheap-but-representative snapshot. Reads are O(processes in tree) and never allocate large buffers,
/// which keeps the watchdog responsive even on heavily-loaded technical-test boxes.
///
/// Limits:
///  - Network throughput is reported system-wide unless a per-process implementation is registered.
///  - Disk throughput is derived from per-tick deltas of the session's summed <c>/proc/&lt;pid&gt;/io</c> counters.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxResourceSampler : IResourceSampler
{
    private readonly ILogger<LinuxResourceSampler> _logger;
    private readonly LinuxCgroupsThrottler _throttler;
    private readonly INetworkInspector _networkInspector;
    private readonly IProcessNetworkMeter _networkMeter;
    private readonly IProcessGpuMeter _gpuMeter;
    private readonly SessionGpuRegistry _gpuRegistry;
    /// <summary>
    /// Keeps per-pid CPU baselines between ticks, one cache per session, so one session's prune
    /// leaves the others' baselines alone. Entries are dropped for exited pids and for pids no
    /// longer in the session's tree.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ProcessPerfCache> _cacheBySession = new();
    private readonly int _cpuCount = Environment.ProcessorCount;

    /// <summary>
    /// Baseline for the system-wide NIC fallback. It is shared by all sessions, so sessions that
    /// alternate calls split the deltas between them.
    /// </summary>
    private long _lastNetSentBytes;
    private long _lastNetRecvBytes;
    private DateTime _lastNetTickUtc = DateTime.MinValue;

    // Per-session "previous totals" + "previous tick" caches for the per-app meters. Net and disk live in
    // separate caches so a session that toggles one on/off doesn't pollute the other's rate baseline.
    private readonly Dictionary<Guid, (ulong sent, ulong recv, DateTime tick)> _lastAppNetBySession = new();
    private readonly Dictionary<Guid, (ulong read, ulong written, DateTime tick)> _lastDiskBySession = new();

    public LinuxResourceSampler(
        ILogger<LinuxResourceSampler> logger,
        LinuxCgroupsThrottler throttler,
        INetworkInspector networkInspector,
        IProcessNetworkMeter networkMeter,
        IProcessGpuMeter gpuMeter,
        SessionGpuRegistry gpuRegistry)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _throttler = throttler ?? throw new ArgumentNullException(nameof(throttler));
        _networkInspector = networkInspector ?? throw new ArgumentNullException(nameof(networkInspector));
        _networkMeter = networkMeter ?? throw new ArgumentNullException(nameof(networkMeter));
        _gpuMeter = gpuMeter ?? throw new ArgumentNullException(nameof(gpuMeter));
        _gpuRegistry = gpuRegistry ?? throw new ArgumentNullException(nameof(gpuRegistry));
    }

    public ValueTask<SessionSnapshot> SampleAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The cgroup membership is tried first. If it is empty, the /proc descendant walk is used,
        // then the root pid alone, so a sample always has at least one pid.
        var pids = _throttler.EnumerateCgroupPids(session.Id);
        if (pids.Count == 0)
        {
            pids = ProcFs.EnumerateProcessTree(session.RootPid);
        }
        if (pids.Count == 0)
        {
            pids = [session.RootPid];
        }

        // One timestamp is shared by every pid in this tick, so CPU deltas in the cache are
        // measured over the same interval.
        var nowTicks = DateTime.UtcNow.Ticks;
        var cache = _cacheBySession.GetOrAdd(session.Id, _ => new ProcessPerfCache());
        double cpuSum = 0;
        long rss = 0;
        long vms = 0;
        long privateResident = 0;
        int threads = 0;
        int fds = 0;
        int counted = 0;
        ulong diskReadSum = 0;
        ulong diskWriteSum = 0;
        var breakdown = new List<ProcessSnapshot>(pids.Count);
        var seen = new HashSet<int>(pids.Count);

        // Pre-read ppids once, so the role classifier can answer "does this pid have known children?" without
        // re-walking /proc::children for each pid (which is itself O(tree) and would cost O(tree²) per tick).
        var ppidByPid = new Dictionary<int, int>(pids.Count);
        foreach (var pid in pids)
        {
            ppidByPid[pid] = ProcFs.TryReadParentPid(pid);
        }
        var pidsWithChildren = ProcessRoleClassifier.PidsWithChildren(ppidByPid);

        foreach (var pid in pids)
        {
            // Added before the existence check so that vanished pids are still passed to the
            // network, connection and GPU samplers below.
            seen.Add(pid);
            if (!ProcFs.ProcessExists(pid))
            {
                cache.Forget(pid);
                continue;
            }

            try
            {
                var cpu = cache.SampleCpu(pid, nowTicks);
                var r = ProcFs.TryReadResidentBytes(pid);
                var v = ProcFs.TryReadVirtualBytes(pid);
                var p = ProcFs.TryReadPrivateResidentBytes(pid);
                var t = ProcFs.TryReadThreadCount(pid);
                var f = ProcFs.TryReadFdCount(pid);
                var (diskRead, diskWrite) = ProcFs.TryReadIoCounters(pid);
                var comm = ProcFs.TryReadComm(pid);
                var commandLine = ProcFs.TryReadCmdline(pid) ?? comm ?? "?";
                int ppid = ppidByPid.TryGetValue(pid, out var p0) ? p0 : 0;
                // Only CoreApp processes count toward the totals. Other roles still appear in the
                // per-process breakdown.
                var role = ProcessRoleClassifier.Classify(comm ?? commandLine, pidsWithChildren.Contains(pid));

                if (role == ProcessRole.CoreApp)
                {
                    cpuSum += cpu;
                    rss += r;
                    vms += v;
                    privateResident += p;
                    threads += t;
                    fds += f;
                    diskReadSum += diskRead;
                    diskWriteSum += diskWrite;
                    counted++;
                }

                breakdown.Add(new ProcessSnapshot(pid, commandLine, cpu, r, t, ppid, p, role));
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Skipping process {Pid} during sample", pid);
            }
        }

        // Drops CPU baselines for pids that left the tree, so a reused pid does not inherit a
        // stale baseline.
        cache.PruneNotIn(seen);

        var (netSent, netRecv) = SampleNetworkRates(session.Id, seen);
        var (diskReadRate, diskWriteRate) = SampleSessionDiskRates(session.Id, diskReadSum, diskWriteSum);
        var connections = TrySnapshotConnections(seen);
        var freq = SampleCpuFrequencyMhz();
        var gpu = _gpuRegistry.IsEnabled(session.Id) ? SampleGpu(session.Id, seen) : ProcessGpuSample.Unsupported;

        // No CoreApp process was measured. Per-process figures are zeroed and the breakdown is
        // empty, while the session-level disk, network, GPU and frequency figures are still
        // reported.
        if (counted == 0)
        {
            return ValueTask.FromResult(new SessionSnapshot(
                SessionId: session.Id,
                Aggregate: new ResourceSnapshot(
                    Timestamp: DateTimeOffset.UtcNow,
                    CpuPercent: 0,
                    WorkingSetBytes: 0,
                    PrivateBytes: 0,
                    DiskReadBytesPerSec: diskReadRate,
                    DiskWriteBytesPerSec: diskWriteRate,
                    NetworkSentBytesPerSec: netSent,
                    NetworkReceivedBytesPerSec: netRecv,
                    ProcessCount: 0,
                    ThreadCount: 0,
                    HandleCount: 0,
                    PrivateWorkingSetBytes: 0,
                    CpuCoresUsed: 0,
                    CpuFrequencyMhz: freq,
                    GpuPercent: gpu.UtilizationPercent,
                    GpuDedicatedVramBytes: gpu.DedicatedVramBytes,
                    GpuSharedVramBytes: gpu.SharedVramBytes,
                    GpuSupported: gpu.Supported,
                    GpuAdapterName: gpu.AdapterName,
                    GpuVramSupported: gpu.VramSupported),
                Processes: [],
                Connections: connections));
        }

        // Per-core (vCPU) units: each logical core contributes 100%. CpuPercent divides by core count for the
        // HUD/DRS percent; cores used is the same sum over 100.
        return ValueTask.FromResult(new SessionSnapshot(
            SessionId: session.Id,
            Aggregate: new ResourceSnapshot(
                Timestamp: DateTimeOffset.UtcNow,
                CpuPercent: Math.Min(SessionCpuPercent.FromPerVcpu(cpuSum), 100.0),
                WorkingSetBytes: rss,
                PrivateBytes: vms,
                DiskReadBytesPerSec: diskReadRate,
                DiskWriteBytesPerSec: diskWriteRate,
                NetworkSentBytesPerSec: netSent,
                NetworkReceivedBytesPerSec: netRecv,
                ProcessCount: counted,
                ThreadCount: threads,
                HandleCount: fds,
                PrivateWorkingSetBytes: privateResident,
                CpuCoresUsed: cpuSum / 100.0,
                CpuFrequencyMhz: freq,
                GpuPercent: gpu.UtilizationPercent,
                GpuDedicatedVramBytes: gpu.DedicatedVramBytes,
                GpuSharedVramBytes: gpu.SharedVramBytes,
                GpuSupported: gpu.Supported,
                GpuAdapterName: gpu.AdapterName,
                GpuVramSupported: gpu.VramSupported),
            Processes: breakdown,
            Connections: connections));
    }

    /// <summary>Best-effort snapshot of the (pid → remote IP:port) map; never blocks the sample.</summary>
    private IReadOnlyList<NetworkConnectionSnapshot> TrySnapshotConnections(HashSet<int> pids)
    {
        try
        {
            return _networkInspector.Snapshot(pids);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Network inspector threw during sample");
            return [];
        }
    }

    /// <summary>
    /// Compile-out hook for the per-app GPU meter. Wrapped in a try/catch so a misbehaving meter (or a missing
    /// GPU) cannot tank the whole sample; returns Unsupported instead and lets the UI muted-pill render.
    /// Only called when the session was opted in at launch (see <see cref="SessionGpuRegistry"/>).
    /// </summary>
    private ProcessGpuSample SampleGpu(Guid sessionId, IReadOnlySet<int> pids)
    {
        try
        {
            return _gpuMeter.Sample(sessionId, pids);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Per-app GPU meter threw; reporting GPU unavailable this tick");
            return ProcessGpuSample.Unsupported;
        }
    }

    /// <summary>
    /// Resolve per-session disk read/write rates as a per-tick diff of the summed <c>/proc/&lt;pid&gt;/io</c>
    /// counters of the session's pid tree, reported as B/s.
    /// </summary>
    private (long readBps, long writeBps) SampleSessionDiskRates(Guid sessionId, ulong readTotal, ulong writeTotal)
    {
        var now = DateTime.UtcNow;
        // The first tick for a session only stores a baseline and reports 0, since a rate needs
        // two points.
        if (!_lastDiskBySession.TryGetValue(sessionId, out var prev))
        {
            _lastDiskBySession[sessionId] = (readTotal, writeTotal, now);
            return (0, 0);
        }

        var elapsed = (now - prev.tick).TotalSeconds;
        // Guards against a zero or backwards clock step, which would divide by zero or give a
        // negative rate.
        if (elapsed <= 0) return (0, 0);

        // The summed counters drop when a process leaves the tree, so a smaller total is clamped
        // to 0 rather than cast to a huge value. Example: 10 MB read over 2 s gives 5,000,000 B/s.
        var dr = readTotal >= prev.read ? (long)(readTotal - prev.read) : 0L;
        var dw = writeTotal >= prev.written ? (long)(writeTotal - prev.written) : 0L;
        _lastDiskBySession[sessionId] = (readTotal, writeTotal, now);
        return ((long)(dr / elapsed), (long)(dw / elapsed));
    }

    /// <summary>
    /// Per-session network throughput. Prefers the per-app meter (bytes follow the session's pid tree); falls
    /// back to system-wide NIC deltas when the per-app meter is unavailable.
    /// </summary>
    private (long sentBps, long recvBps) SampleNetworkRates(Guid sessionId, IReadOnlySet<int> pids)
    {
        ProcessNetworkTotals totals;
        try
        {
            totals = _networkMeter.Sample(sessionId, pids);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Per-app network meter threw; using system-wide rate");
            return SampleSystemNetworkRates();
        }

        // An unsupported meter falls back to the system-wide rate, which counts every process on
        // the machine, not just this session.
        if (!totals.Supported)
        {
            return SampleSystemNetworkRates();
        }

        return DiffAppNetworkRates(sessionId, totals);
    }

    private (long sentBps, long recvBps) DiffAppNetworkRates(Guid sessionId, ProcessNetworkTotals totals)
    {
        var now = DateTime.UtcNow;
        if (!_lastAppNetBySession.TryGetValue(sessionId, out var prev))
        {
            _lastAppNetBySession[sessionId] = (totals.SentBytes, totals.ReceivedBytes, now);
            return (0, 0);
        }

        var elapsed = (now - prev.tick).TotalSeconds;
        if (elapsed <= 0) return (0, 0);

        // Counter resets are possible across app-restart; clamp to zero rather than emit a giant negative num.
        var deltaSent = totals.SentBytes >= prev.sent ? (long)(totals.SentBytes - prev.sent) : 0L;
        var deltaRecv = totals.ReceivedBytes >= prev.recv ? (long)(totals.ReceivedBytes - prev.recv) : 0L;
        _lastAppNetBySession[sessionId] = (totals.SentBytes, totals.ReceivedBytes, now);

        return ((long)(deltaSent / elapsed), (long)(deltaRecv / elapsed));
    }

    private (long sentBps, long recvBps) SampleSystemNetworkRates()
    {
        long totalSent = 0, totalRecv = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and down interfaces are skipped so local traffic and stale counters are
                // left out of the total.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var stats = nic.GetIPStatistics();
                totalSent += stats.BytesSent;
                totalRecv += stats.BytesReceived;
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Reading NIC statistics failed");
            return (0, 0);
        }

        var now = DateTime.UtcNow;
        // MinValue marks that no baseline exists yet. The first call returns 0 and stores the
        // totals.
        if (_lastNetTickUtc == DateTime.MinValue)
        {
            _lastNetSentBytes = totalSent;
            _lastNetRecvBytes = totalRecv;
            _lastNetTickUtc = now;
            return (0, 0);
        }

        var elapsed = (now - _lastNetTickUtc).TotalSeconds;
        if (elapsed <= 0) return (0, 0);

        // Clamped at 0 because an interface going down or being removed lowers the summed totals.
        var sent = Math.Max(0L, totalSent - _lastNetSentBytes);
        var recv = Math.Max(0L, totalRecv - _lastNetRecvBytes);

        _lastNetSentBytes = totalSent;
        _lastNetRecvBytes = totalRecv;
        _lastNetTickUtc = now;

        return ((long)(sent / elapsed), (long)(recv / elapsed));
    }

    private static long SampleCpuFrequencyMhz()
    {
        // /sys/devices/system/cpu/cpu*/cpufreq/scaling_cur_freq reports kHz; we keep the maximum across cores so
        // the HUD reflects the "hottest" core instead of an opportunistic minimum.
        if (!Directory.Exists("/sys/devices/system/cpu")) return 0;
        long maxKhz = 0;
        try
        {
            // The cpu* pattern also matches entries such as cpufreq or cpuidle. These have no
            // scaling_cur_freq file and are skipped below.
            foreach (var dir in Directory.EnumerateDirectories("/sys/devices/system/cpu", "cpu*"))
            {
                var path = Path.Combine(dir, "cpufreq", "scaling_cur_freq");
                if (!File.Exists(path)) continue;
                try
                {
                    var raw = File.ReadAllText(path).Trim();
                    if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var khz) && khz > maxKhz)
                    {
                        maxKhz = khz;
                    }
                }
                catch
                {
                    // Skip individual unreadable nodes and continue.
                }
            }
        }
        catch
        {
            // Best-effort.
        }

        // Converts kHz to MHz with integer division. Example: 3,600,000 kHz gives 3600 MHz, and
        // 999 kHz gives 0.
        return maxKhz / 1000;
    }
}
