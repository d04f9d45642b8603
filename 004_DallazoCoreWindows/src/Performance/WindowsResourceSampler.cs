using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Performance;
using Dallazo.Core.Sessions;
using Dallazo.Core.Windows.Interop;
using Dallazo.Core.Windows.Processes;
using Dallazo.Core.Windows.Throttling;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416

namespace Dallazo.Core.Windows.Performance;

/// <summary>
/// Windows implementation of <see cref="IResourceSampler"/>.
///
/// CPU%: per-process CPU samples from the perf cache, summed over the
/// session's owned processes and capped at 100%. The figure scaled by
/// Environment.ProcessorCount is reported as the core-equivalent reading.
///
/// Memory: Process.WorkingSet64, Process.PrivateMemorySize64, and the
/// PROCESS_MEMORY_COUNTERS_EX2.PrivateWorkingSetSize value the Win10 1809+
/// "Memory (active private working set)" column displays.
///
/// Disk: per-session read/write B/s from the job object's I/O counters.
/// Per-sample delta: totalBytes − lastBytes.
///
/// NetSentRate / NetDownRate: per-app totals from the process network meter;
/// when that meter is unavailable or throws, a system-wide NIC-statistics
/// diff is reported instead.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsResourceSampler : IResourceSampler
{
    private readonly ILogger<WindowsResourceSampler> _logger;
    private readonly WindowsJobObjectThrottler _throttler;
    private readonly INetworkInspector _networkInspector;
    private readonly IProcessNetworkMeter _networkMeter;
    private readonly IProcessGpuMeter _gpuMeter;
    private readonly SessionGpuRegistry _gpuRegistry;

    // One cache per session holds the per-process CPU baselines; each is pruned
    // against its own session's pid set on each tick.
    private readonly ConcurrentDictionary<Guid, ProcessPerfCache> _cacheBySession = new();

    public WindowsResourceSampler(
        ILogger<WindowsResourceSampler> logger,
        WindowsJobObjectThrottler throttler,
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

    private DateTime _lastNetTickUtc = DateTime.MinValue;
    private long _lastNetSentBytes;
    private long _lastNetRecvBytes;

    private readonly int _cpuCount = Environment.ProcessorCount;

    // Reused PROCESSOR_POWER_INFORMATION buffer for the CallNtPowerInformation
    // ProcessorInformation query (one entry per logical processor).
    private readonly PowrProfNative.PROCESSOR_POWER_INFORMATION[] _powerInfo = new PowrProfNative.PROCESSOR_POWER_INFORMATION[Environment.ProcessorCount];

    public ValueTask<SessionSnapshot> SampleAsync(
        IProcessSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The pid list comes from the session's job object, so children spawned into the job are
        // counted without walking the process tree.
        var pids = _throttler.EnumerateJobPids(session.Id);
        if (pids.Count == 0)
        {
            // Empty/registry session (or post-shutdown). Fall back to the
            // root pid so we still emit something useful in the UI.
            pids = new[] { session.RootPid };
        }

        var nowTicks = DateTime.UtcNow.Ticks;
        var cache = _cacheBySession.GetOrAdd(session.Id, _ => new ProcessPerfCache());
        double cpuPercentSum = 0.0;
        long sumWs = 0, sumPriv = 0, sumPrivWs = 0;
        int sumThreads = 0, sumHandles = 0, liveCount = 0;
        var snapshots = new List<ProcessSnapshot>(pids.Count);

        // Parent map for the job's pids; the classifier needs to know which
        // of them have children.
        var parentMap = WindowsProcessTree.ParentMap();
        var parentByPid = new Dictionary<int, int>(pids.Count);
        foreach (var pid in pids)
        {
            // A pid whose parent is not in the system-wide map is given parent 0.
            parentByPid[pid] = parentMap.TryGetValue(pid, out var ppid) ? ppid : 0;
        }
        var pidsWithChildren = ProcessRoleClassifier.PidsWithChildren(parentByPid);

        var seenPids = new HashSet<int>(pids.Count);
        foreach (var pid in pids)
        {
            // The pid is added before the process is opened, so pids that fail to open or have
            // exited still go to the network, connection and GPU meters.
            seenPids.Add(pid);

            Process? p = null;
            try { p = Process.GetProcessById(pid); }
            catch { cache.Forget(pid); continue; } // vanished between snapshots.

            try
            {
                if (p.HasExited) { cache.Forget(pid); continue; }

                // The CPU reading comes from the cache's stored baseline for this pid and tick, so
                // the first sample of a new pid depends on how the cache treats a missing
                // baseline.
                var cpu = cache.SampleCpu(p.Handle, pid, nowTicks);
                long wsBytes = SafeWorkingSet(p);
                long privateBytes = SafePrivateBytes(p);
                long privateWsBytes = SafePrivateWorkingSet(p);
                int threads = SafeThreadCount(p);
                int handles = SafeHandleCount(p);

                // Parent is the mapped parent pid, or 0 when the parent map has no entry.
                var parent = parentByPid.TryGetValue(pid, out var ppid) ? ppid : 0;

                // Only processes classified as CoreApp count toward the
                // session totals; every process still gets a snapshot row.
                var role = ProcessRoleClassifier.Classify(p.ProcessName, pidsWithChildren.Contains(pid));

                if (role == ProcessRole.CoreApp)
                {
                    cpuPercentSum += cpu;
                    sumWs += wsBytes;
                    sumPriv += privateBytes;
                    sumPrivWs += privateWsBytes;
                    sumThreads += threads;
                    sumHandles += handles;
                    liveCount++;
                }

                snapshots.Add(new ProcessSnapshot(
                    pid,
                    p.ProcessName,
                    cpu,
                    wsBytes,
                    threads,
                    parent,
                    privateWsBytes,
                    role));
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Skipping process {Pid} during sample", pid);
            }
            finally
            {
                p?.Dispose();
            }
        }

        // Pruning uses every enumerated pid, including those that failed to open or had exited, so
        // the cache may keep entries for them until they drop out of the job's pid list.
        cache.PruneNotIn(seenPids);

        var (netSentRate, netDownRate) = SampleNetworkRates(session.Id, seenPids);
        var (diskRead, diskWrite) = SampleJobDiskRates(session.Id);
        var connections = TrySnapshotConnections(seenPids);

        // One sample of current CPU clock frequency; attached to the session
        // aggregate.
        var cpuFreqMhz = SampleCpuFrequencyMhz();

        var gpu = _gpuRegistry.IsEnabled(session.Id)
            ? SampleGpu(session.Id, seenPids)
            : ProcessGpuSample.Unsupported;

        // When no process is classified as owned, the aggregate reports zero CPU, memory and
        // counts but still carries the job-wide disk, network, GPU and clock readings, and it
        // sends an empty process list even if non-owned rows were collected.
        if (liveCount == 0)
        {
            return ValueTask.FromResult(new SessionSnapshot(
                session.Id,
                new ResourceSnapshot(
                    DateTimeOffset.UtcNow,
                    0, 0, 0,
                    diskRead, diskWrite,
                    netSentRate, netDownRate,
                    0, 0, 0,
                    0,
                    0.0,
                    CpuFrequencyMhz: cpuFreqMhz,
                    GpuPercent: gpu.UtilizationPercent,
                    GpuDedicatedVramBytes: gpu.DedicatedVramBytes,
                    GpuSharedVramBytes: gpu.SharedVramBytes,
                    GpuSupported: gpu.Supported,
                    GpuAdapterName: gpu.AdapterName,
                    GpuVramSupported: gpu.VramSupported),
                Array.Empty<ProcessSnapshot>(),
                connections));
        }

        // Core-equivalent reading: scale the summed CPU figure by the
        // logical processor count.
        var cpuCoresUsed = cpuPercentSum * _cpuCount / 100.0;

        var agg = new ResourceSnapshot(
            DateTimeOffset.UtcNow,
            Math.Min(100.0, cpuPercentSum),
            sumWs,
            sumPriv,
            diskRead,
            diskWrite,
            netSentRate,
            netDownRate,
            liveCount,
            sumThreads,
            sumHandles,
            sumPrivWs,
            cpuCoresUsed,
            CpuFrequencyMhz: cpuFreqMhz,
            GpuPercent: gpu.UtilizationPercent,
            GpuDedicatedVramBytes: gpu.DedicatedVramBytes,
            GpuSharedVramBytes: gpu.SharedVramBytes,
            GpuSupported: gpu.Supported,
            GpuAdapterName: gpu.AdapterName,
            GpuVramSupported: gpu.VramSupported);
        return ValueTask.FromResult(new SessionSnapshot(session.Id, agg, snapshots, connections));
    }

    /// <summary>
    /// Highest reported current frequency across all logical processors, in
    /// MHz. Returns <c>0</c> when the CPU clock can't be queried.
    /// </summary>
    private long SampleCpuFrequencyMhz()
    {
        try
        {
            // The buffer holds one entry per logical processor, matching the size the
            // ProcessorInformation query fills.
            var bytes = _powerInfo.Length * Marshal.SizeOf<PowrProfNative.PROCESSOR_POWER_INFORMATION>();
            // The array is pinned so the native call writes into managed memory at a fixed
            // address; the handle must be freed on every path, including early returns.
            var gc = GCHandle.Alloc(_powerInfo, GCHandleType.Pinned);
            try
            {
                const uint PROCESSOR_INFORMATION = 11;
                if (PowrProfNative.CallNtPowerInformation(
                        PROCESSOR_INFORMATION,
                        IntPtr.Zero, 0,
                        gc.AddrOfPinnedObject(), (uint)bytes) != 0)
                {
                    // Any nonzero status means the buffer was not filled, so the highest-clock
                    // loop is skipped.
                    return 0; // STATUS_SUCCESS == 0
                }

                uint maxMhz = 0;
                for (var i = 0; i < _powerInfo.Length; i++)
                {
                    if (_powerInfo[i].CurrentMhz > maxMhz)
                    {
                        maxMhz = _powerInfo[i].CurrentMhz;
                    }
                }
                return maxMhz;
            }
            finally
            {
                gc.Free();
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "CPU frequency sample failed; reporting 0");
            return 0;
        }
    }

    /// <summary>
    /// Per-app GPU sample from the GPU meter; never throws (a failing meter
    /// reports GPU as unsupported for this tick).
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

    private IReadOnlyList<NetworkConnectionSnapshot> TrySnapshotConnections(HashSet<int> pids)
    {
        try { return _networkInspector.Snapshot(pids); }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Network inspector threw during sample");
            return Array.Empty<NetworkConnectionSnapshot>();
        }
    }


    private readonly Dictionary<Guid, (ulong PrevRead, ulong PrevWrite, DateTime PrevTickUtc)> _lastDiskBySession = new();

    // Per-session per-app network delta state (keyed by session id, not pid —
    // same recycled-pid concern as _lastDiskBySession).
    private readonly Dictionary<Guid, (ulong PrevSent, ulong PrevRecv, DateTime PrevTickUtc)> _lastAppNetBySession = new();

    /// <summary>
    /// Per-session read/write B/s from the job's kernel I/O accounting.
    /// Background disk noise from sibling processes is intentionally
    /// invisible — this is what the user actually needs to see when
    /// diagnosing "is this app doing heavy I/O."
    ///
    /// Each child process is in the same Job Object as its parent so
    /// WindowsJobObjectThrottler.QueryIoCounters captures it cumulatively.
    /// </summary>
    private (long Read, long Write) SampleJobDiskRates(Guid sessionId)
    {
        if (_throttler.QueryIoCounters(sessionId) is not { } counters)
        {
            // No job, in-flight child respawn, or genuinely empty — same
            // contract the throttler exposes elsewhere.
            return (0, 0);
        }

        var now = DateTime.UtcNow;
        // Each session keeps its own baseline, keyed by session id, so recycled pids or other
        // sessions cannot skew the delta.
        if (!_lastDiskBySession.TryGetValue(sessionId, out var prev))
        {
            // First sample — record baseline, return 0 this tick.
            _lastDiskBySession[sessionId] = (counters.TotalReadBytes, counters.TotalWriteBytes, now);
            return (0, 0);
        }

        var elapsedSeconds = (now - prev.PrevTickUtc).TotalSeconds;
        // A zero or negative interval, such as two samples in the same clock tick or a backward
        // clock step, reports 0 instead of dividing by it.
        if (elapsedSeconds <= 0.0) return (0, 0);

        // If the counters go backwards the delta clamps at 0 — the user
        // perceives a brief dip back to zero rather than a wild spike.
        var deltaReadBytes = SafeUnsignedDelta(counters.TotalReadBytes, prev.PrevRead);
        var deltaWriteBytes = SafeUnsignedDelta(counters.TotalWriteBytes, prev.PrevWrite);
        // The baseline is stored only after a positive interval, so a skipped tick folds its bytes
        // into the next delta.
        _lastDiskBySession[sessionId] = (counters.TotalReadBytes, counters.TotalWriteBytes, now);

        // Example: 10,485,760 bytes read over 2.0 s gives 5,242,880 B/s.
        return ((long)(deltaReadBytes / elapsedSeconds),
                (long)(deltaWriteBytes / elapsedSeconds));
    }

    /// <summary>
    /// Clamp-at-0 unsigned delta so a counter reset doesn't produce a giant
    /// unsigned-wrap value.
    /// </summary>
    private static long SafeUnsignedDelta(ulong now, ulong then)
    {
        // A smaller current value, for example after the job is recreated, yields 0 rather than a
        // wrapped near-ulong.MaxValue figure.
        if (now < then) return 0;
        return (long)(now - then);
    }

    /// <summary>
    /// Per-session, per-app network rates. Delegates to the per-process
    /// network meter when it is available, and falls back to a system-wide
    /// NIC-stats meter when the meter is unsupported or throws.
    /// </summary>
    private (long Sent, long Recv) SampleNetworkRates(Guid sessionId, IReadOnlySet<int> pids)
    {
        ProcessNetworkTotals totals;
        try
        {
            totals = _networkMeter.Sample(sessionId, pids);
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Per-app network meter threw; using system-wide rate");
            // A meter that throws leaves this session's per-app baseline untouched; when the meter
            // works again, its first delta spans the whole gap.
            return SampleSystemNetworkRates();
        }

        if (!totals.Supported)
        {
            // Per-process network meter unavailable: fall back to the
            // system-wide NIC-stats diff.
            return SampleSystemNetworkRates();
        }

        return DiffAppNetworkRates(sessionId, totals);
    }

    /// <summary>
    /// Per-app delta vs. this session's previous sample, same clamp-at-0
    /// guard as <see cref="SampleJobDiskRates"/>.
    /// </summary>
    private (long Sent, long Recv) DiffAppNetworkRates(Guid sessionId, ProcessNetworkTotals totals)
    {
        var now = DateTime.UtcNow;
        if (!_lastAppNetBySession.TryGetValue(sessionId, out var prev))
        {
            _lastAppNetBySession[sessionId] = (totals.SentBytes, totals.ReceivedBytes, now);
            return (0, 0);
        }

        // Same zero-interval guard and stored-baseline rule as the disk rates.
        var elapsedSeconds = (now - prev.PrevTickUtc).TotalSeconds;
        if (elapsedSeconds <= 0.0) return (0, 0);

        var sent = SafeUnsignedDelta(totals.SentBytes, prev.PrevSent);
        var recv = SafeUnsignedDelta(totals.ReceivedBytes, prev.PrevRecv);
        _lastAppNetBySession[sessionId] = (totals.SentBytes, totals.ReceivedBytes, now);

        return ((long)(sent / elapsedSeconds), (long)(recv / elapsedSeconds));
    }

    /// <summary>
    /// System-wide NIC-stat diff (sums IP stats across up, non-loopback
    /// interfaces). The fallback when per-app network stats are unavailable.
    /// </summary>
    private (long Sent, long Recv) SampleSystemNetworkRates()
    {
        long totalBytesSent = 0;
        long totalBytesRecv = 0;

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and interfaces that are not up are left out of both the baseline and
                // the current totals.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.OperationalStatus != OperationalStatus.Up) continue;

                var stats = nic.GetIPStatistics();
                totalBytesSent += stats.BytesSent;
                totalBytesRecv += stats.BytesReceived;
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Reading NIC statistics failed");
            // A failed read leaves the previous baseline in place, so the next successful sample
            // spans both intervals.
            return (0, 0);
        }

        var now = DateTime.UtcNow;
        // The system-wide baseline is one shared field set, not per session, so two sessions using
        // this fallback diff against each other's samples.
        if (_lastNetTickUtc == DateTime.MinValue)
        {
            _lastNetSentBytes = totalBytesSent;
            _lastNetRecvBytes = totalBytesRecv;
            _lastNetTickUtc = now;
            return (0, 0);
        }

        var elapsed = (now - _lastNetTickUtc).TotalSeconds;
        if (elapsed <= 0) return (0, 0);

        // A negative delta, as when an interface goes down and drops out of the sum, is clamped to
        // 0.
        var deltaSent = Math.Max(0L, totalBytesSent - _lastNetSentBytes);
        var deltaRecv = Math.Max(0L, totalBytesRecv - _lastNetRecvBytes);

        _lastNetSentBytes = totalBytesSent;
        _lastNetRecvBytes = totalBytesRecv;
        _lastNetTickUtc = now;

        // Example: 3,000,000 bytes received over 1.5 s gives 2,000,000 B/s.
        return ((long)(deltaSent / elapsed), (long)(deltaRecv / elapsed));
    }


    private static long SafeWorkingSet(Process p)
    {
        try { return p.WorkingSet64; } catch { return 0; }
    }

    private static long SafePrivateBytes(Process p)
    {
        // Returns 0 on failure.
        try { return p.PrivateMemorySize64; } catch { return 0; }
    }

    private static long SafePrivateWorkingSet(Process p)
    {
        // K32GetProcessMemoryInfo with the EX2 struct populates PrivateWorkingSetSize.
        try { return PsapiNative.TryGetPrivateWorkingSet(p.Handle); } catch { return 0; }
    }

    private static int SafeThreadCount(Process p)
    {
        try { return p.Threads.Count; } catch { return 0; }
    }

    private static int SafeHandleCount(Process p)
    {
        try { return p.HandleCount; } catch { return 0; }
    }
}
