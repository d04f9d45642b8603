/*
 * Builds one snapshot of a session per call by walking its process tree from the root pid, reading
 * each process through libproc and summing only the processes classified as the core app into the
 * aggregate, while every readable process goes into the per-process breakdown. State carries over
 * between calls: a CPU baseline cache per session, the previous disk and per-app network totals
 * per session, and a single system-wide NIC baseline for the whole sampler. Each of those
 * baselines is seeded on its first read, so a session's first sample reports zero CPU and zero
 * rates. Later samples divide the change since then by the elapsed time.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.Mac.Throttling;
using Dallazo.Core.Models;
using Dallazo.Core.Performance;
using Dallazo.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Performance;

/// <summary>
/// macOS sampler on libproc: the session's tree is walked from its root with
/// <c>proc_listpids(PROC_PPID_ONLY)</c>; each process's CPU time, resident size, physical
/// footprint and disk I/O come from <c>proc_pid_rusage</c>, its name and thread count from
/// <c>proc_pidinfo</c>.
///
/// Limits:
///  - Network throughput is reported system-wide unless a per-process implementation is registered.
///  - Disk throughput is derived from per-tick deltas of the session's summed rusage disk counters.
///  - Processes of other users can't be read without root and are skipped.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacResourceSampler : IResourceSampler
{
    private readonly ILogger<MacResourceSampler> _logger;
    private readonly MacResourceLimitsThrottler _throttler;
    private readonly INetworkInspector _networkInspector;
    private readonly IProcessNetworkMeter _networkMeter;
    private readonly IProcessGpuMeter _gpuMeter;
    private readonly SessionGpuRegistry _gpuRegistry;
    /// <summary>Per-pid CPU baselines, one cache per session, so one session's prune leaves the others' alone.</summary>
    private readonly ConcurrentDictionary<Guid, ProcessPerfCache> _cacheBySession = new();
    /// <summary>Nominal clock (Intel only; Apple silicon has no hw.cpufrequency and reports 0).</summary>
    private readonly long _cpuFrequencyMhz = (SysctlNative.TryGetInt64("hw.cpufrequency") ?? 0) / 1_000_000;

    /// <summary>
    /// Baseline for the system-wide fallback, held once for the whole sampler rather than per
    /// session; MinValue in the tick field means no baseline has been taken yet.
    /// </summary>
    private long _lastNetSentBytes;
    private long _lastNetRecvBytes;
    private DateTime _lastNetTickUtc = DateTime.MinValue;

    // Per-session "previous totals" + "previous tick" for the rate figures; net and disk apart.
    private readonly Dictionary<Guid, (ulong sent, ulong recv, DateTime tick)> _lastAppNetBySession = new();
    private readonly Dictionary<Guid, (ulong read, ulong written, DateTime tick)> _lastDiskBySession = new();

    public MacResourceSampler(
        ILogger<MacResourceSampler> logger,
        MacResourceLimitsThrottler throttler,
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

    /// <summary>
    /// All work is synchronous, and the result is wrapped in an already completed ValueTask.
    /// </summary>
    public ValueTask<SessionSnapshot> SampleAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The root registered with the throttler (launcher or terminal registrar) wins; an
        // unregistered session is walked from its own root pid.
        var root = _throttler.RootPidOf(session.Id) ?? session.RootPid;
        var ppidByPid = WalkTree(root);

        // Taken once, so every process in this sample uses the same timestamp for its CPU delta.
        var nowTicks = DateTime.UtcNow.Ticks;
        // Created on the session's first sample, so that first sample seeds every pid's baseline
        // and reports 0% CPU for each.
        var cache = _cacheBySession.GetOrAdd(session.Id, _ => new ProcessPerfCache());
        double cpuSum = 0;
        long resident = 0;
        long footprint = 0;
        int threads = 0;
        int fds = 0;
        int counted = 0;
        ulong diskReadSum = 0;
        ulong diskWriteSum = 0;
        var breakdown = new List<ProcessSnapshot>(ppidByPid.Count);
        var seen = new HashSet<int>(ppidByPid.Count);
        // Whether a pid has children in the walked tree is one of the inputs to its role.
        var pidsWithChildren = ProcessRoleClassifier.PidsWithChildren(ppidByPid);

        foreach (var (pid, ppid) in ppidByPid)
        {
            // Added before the rusage read, so a pid that fails below still counts as seen. It is
            // still handed to the network meter, connection snapshot and GPU meter.
            seen.Add(pid);
            try
            {
                // Fails for a process that exited since the walk, or one we may not inspect.
                if (LibProc.proc_pid_rusage(pid, LibProc.RUSAGE_INFO_V2, out var usage) != 0)
                {
                    // Dropping the baseline means that if the pid becomes readable again, its next
                    // reading starts over at 0% instead of spanning the gap.
                    cache.Forget(pid);
                    continue;
                }

                // Returns 0 for a pid with no earlier baseline, i.e. one new to the tree since the
                // last sample.
                var cpu = cache.SampleCpu(pid, usage, nowTicks);
                var (name, t) = LibProc.TryGetNameAndThreads(pid);
                var f = LibProc.ListFds(pid).Count;
                var path = LibProc.TryGetPath(pid) ?? name ?? "?";
                var role = ProcessRoleClassifier.Classify(name ?? path, pidsWithChildren.Contains(pid));

                // Only core-app processes feed the aggregate, and CpuCoresUsed is their summed
                // per-vCPU percent over 100; for example, 250% gives 2.5 cores. When none are
                // counted, the reported process list is empty even if the breakdown has other
                // roles.
                if (role == ProcessRole.CoreApp)
                {
                    cpuSum += cpu;
                    resident += (long)usage.ri_resident_size;
                    footprint += (long)usage.ri_phys_footprint;
                    threads += t;
                    fds += f;
                    diskReadSum += usage.ri_diskio_bytesread;
                    diskWriteSum += usage.ri_diskio_byteswritten;
                    counted++;
                }

                // Every readable process is listed here whatever its role, with its parent pid
                // from the walk.
                breakdown.Add(new ProcessSnapshot(pid, path, cpu, (long)usage.ri_resident_size, t, ppid, (long)usage.ri_phys_footprint, role));
            }
            catch (Exception ex)
            {
                // A process that throws is left out of both the aggregate and the breakdown but
                // stays in the seen set.
                _logger.LogTrace(ex, "Skipping process {Pid} during sample", pid);
            }
        }

        // Baselines of pids that are no longer in the tree are dropped, so the cache does not grow
        // with exited processes.
        cache.PruneNotIn(seen);

        var (netSent, netRecv) = SampleNetworkRates(session.Id, seen);
        var (diskReadRate, diskWriteRate) = SampleSessionDiskRates(session.Id, diskReadSum, diskWriteSum);
        var connections = TrySnapshotConnections(seen);
        // The GPU meter is called only for sessions enabled in the registry; the rest report GPU
        // as unsupported without sampling.
        var gpu = _gpuRegistry.IsEnabled(session.Id) ? SampleGpu(session.Id, seen) : ProcessGpuSample.Unsupported;

        // Per-vCPU units: CpuPercent is the share of the machine, cores used the sum over 100.
        return ValueTask.FromResult(new SessionSnapshot(
            SessionId: session.Id,
            Aggregate: new ResourceSnapshot(
                Timestamp: DateTimeOffset.UtcNow,
                CpuPercent: Math.Min(SessionCpuPercent.FromPerVcpu(cpuSum), 100.0),
                WorkingSetBytes: resident,
                PrivateBytes: footprint,
                DiskReadBytesPerSec: diskReadRate,
                DiskWriteBytesPerSec: diskWriteRate,
                NetworkSentBytesPerSec: netSent,
                NetworkReceivedBytesPerSec: netRecv,
                ProcessCount: counted,
                ThreadCount: threads,
                HandleCount: fds,
                PrivateWorkingSetBytes: footprint,
                CpuCoresUsed: cpuSum / 100.0,
                CpuFrequencyMhz: _cpuFrequencyMhz,
                GpuPercent: gpu.UtilizationPercent,
                GpuDedicatedVramBytes: gpu.DedicatedVramBytes,
                GpuSharedVramBytes: gpu.SharedVramBytes,
                GpuSupported: gpu.Supported,
                GpuAdapterName: gpu.AdapterName,
                GpuVramSupported: gpu.VramSupported),
            Processes: counted == 0 ? [] : breakdown,
            Connections: connections));
    }

    /// <summary>pid → parent pid for the root and every descendant, breadth first.</summary>
    internal static Dictionary<int, int> WalkTree(int root)
    {
        // The root is always in the map, with its own parent, even when it has no children or has
        // already exited.
        var ppidByPid = new Dictionary<int, int> { [root] = LibProc.TryGetParentPid(root) };
        var queue = new Queue<int>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            // PROC_PPID_ONLY with the parent pid lists that process's direct children; the queue
            // then walks their children in turn.
            foreach (var child in LibProc.ListPids(LibProc.PROC_PPID_ONLY, (uint)parent))
            {
                // TryAdd guards against a reused pid showing up twice.
                if (ppidByPid.TryAdd(child, parent))
                {
                    queue.Enqueue(child);
                }
            }
        }
        return ppidByPid;
    }

    private IReadOnlyList<NetworkConnectionSnapshot> TrySnapshotConnections(HashSet<int> pids)
    {
        try
        {
            // A failing inspector yields no connections for this tick instead of failing the whole
            // sample.
            return _networkInspector.Snapshot(pids);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Network inspector threw during sample");
            return [];
        }
    }

    /// <summary>Only called when the session was opted in at launch (see <see cref="SessionGpuRegistry"/>).</summary>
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
    /// Rates come from the change in the session's summed counters since the previous call; for
    /// example, a read total going from 10 MB to 13 MB over 2 s gives 1.5 MB/s.
    /// </summary>
    private (long readBps, long writeBps) SampleSessionDiskRates(Guid sessionId, ulong readTotal, ulong writeTotal)
    {
        var now = DateTime.UtcNow;
        if (!_lastDiskBySession.TryGetValue(sessionId, out var prev))
        {
            // The first call for a session only stores the baseline and reports zero.
            _lastDiskBySession[sessionId] = (readTotal, writeTotal, now);
            return (0, 0);
        }

        var elapsed = (now - prev.tick).TotalSeconds;
        // A non-advancing clock reports zero and leaves the stored baseline unchanged.
        if (elapsed <= 0) return (0, 0);

        // The summed counters drop when a process leaves the tree; that tick reports 0.
        var dr = readTotal >= prev.read ? (long)(readTotal - prev.read) : 0L;
        var dw = writeTotal >= prev.written ? (long)(writeTotal - prev.written) : 0L;
        _lastDiskBySession[sessionId] = (readTotal, writeTotal, now);
        // The delta is divided by elapsed seconds as a double and then truncated to whole bytes
        // per second.
        return ((long)(dr / elapsed), (long)(dw / elapsed));
    }

    /// <summary>Per-app meter when it can attribute traffic; system-wide NIC deltas otherwise.</summary>
    private (long sentBps, long recvBps) SampleNetworkRates(Guid sessionId, IReadOnlySet<int> pids)
    {
        ProcessNetworkTotals totals;
        try
        {
            // The meter receives the pids walked this tick, so traffic from processes that left
            // the tree is no longer summed.
            totals = _networkMeter.Sample(sessionId, pids);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Per-app network meter threw; using system-wide rate");
            return SampleSystemNetworkRates();
        }

        // An unsupported result, such as no per-app data yet, falls back to machine-wide NIC rates
        // for this tick.
        if (!totals.Supported)
        {
            return SampleSystemNetworkRates();
        }

        var now = DateTime.UtcNow;
        // The per-app baseline is separate from the disk baseline, and it is seeded only once the
        // meter reports supported totals.
        if (!_lastAppNetBySession.TryGetValue(sessionId, out var prev))
        {
            _lastAppNetBySession[sessionId] = (totals.SentBytes, totals.ReceivedBytes, now);
            return (0, 0);
        }

        var elapsed = (now - prev.tick).TotalSeconds;
        if (elapsed <= 0) return (0, 0);

        // A total lower than the stored one, such as a pid leaving the set, gives zero for this
        // tick and becomes the new baseline; for example, 5,000 then 4,000 gives 0, then 4,600 a
        // second later gives 600 B/s.
        var deltaSent = totals.SentBytes >= prev.sent ? (long)(totals.SentBytes - prev.sent) : 0L;
        var deltaRecv = totals.ReceivedBytes >= prev.recv ? (long)(totals.ReceivedBytes - prev.recv) : 0L;
        _lastAppNetBySession[sessionId] = (totals.SentBytes, totals.ReceivedBytes, now);
        return ((long)(deltaSent / elapsed), (long)(deltaRecv / elapsed));
    }

    /// <summary>
    /// Sums byte counters across every non-loopback interface that is up and turns the change since
    /// the previous call into rates.
    /// </summary>
    private (long sentBps, long recvBps) SampleSystemNetworkRates()
    {
        long totalSent = 0, totalRecv = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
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
            // A failed read returns zero and keeps the old baseline, so the next good read covers
            // the whole gap.
            return (0, 0);
        }

        var now = DateTime.UtcNow;
        // Because this baseline is shared, the first fallback by any session seeds it and reports
        // zero.
        if (_lastNetTickUtc == DateTime.MinValue)
        {
            _lastNetSentBytes = totalSent;
            _lastNetRecvBytes = totalRecv;
            _lastNetTickUtc = now;
            return (0, 0);
        }

        var elapsed = (now - _lastNetTickUtc).TotalSeconds;
        if (elapsed <= 0) return (0, 0);

        // The sum can drop when an interface goes down between calls; that case is clamped to
        // zero.
        var sent = Math.Max(0L, totalSent - _lastNetSentBytes);
        var recv = Math.Max(0L, totalRecv - _lastNetRecvBytes);
        _lastNetSentBytes = totalSent;
        _lastNetRecvBytes = totalRecv;
        _lastNetTickUtc = now;
        return ((long)(sent / elapsed), (long)(recv / elapsed));
    }
}
