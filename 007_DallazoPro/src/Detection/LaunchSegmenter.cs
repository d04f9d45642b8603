using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Pro.Detection;

// Detects when a launched stack's startup transient has ended:
//   1) settle: CPU within a MAD band of a rolling median under a ceiling, OR a stable memory
//      plateau, with disk reads below the busy level, held for several samples.
//   2) readiness: the expected port is bound, confirmed by an HTTP responder when available,
//      or a stack "I'm listening" line in the captured output.
//   3) a fallback: hard cap at 60 s.
internal sealed class LaunchSegmenter : ILaunchSegmenter
{
    public const int HardCapSeconds = 60;
    public const int StabilityWindow = 5;
    public const int StabilityHoldSamples = 4;
    public const double StabilityCpuMad = 2.0;
    public const double StabilityCpuCeiling = 30.0;
    public const double MemoryPlateauRelativeMad = 0.03;
    public const long DiskBusyBytesPerSec = 5L * 1024 * 1024;
    public const int ReadinessProbeIntervalSamples = 4;
    public const int PortBindHttpFallbackMs = 6000;

    private readonly IPortAllocator _ports;
    private readonly ILaunchHttpProbe _httpProbe;
    private readonly int? _expectedPort;
    private readonly DateTimeOffset _startTs;
    private DateTimeOffset _lastTs;
    private int _samples;
    private int _settleHeld;
    private long _peakMemoryBytes;
    private double _peakCpuPercent;
    private int? _readyAtMs;
    private LaunchDetectionMethod _readyMethod;
    private int? _portBoundAtMs;
    private bool _httpProbeInFlight;
    private bool _httpResponded;
    private bool _ended;
    private readonly object _lock = new();
    /// <summary>
    /// Five-sample windows: settle needs the window warm plus four consecutive settled samples.
    /// </summary>
    private readonly RollingBaseline _cpu = new(StabilityWindow);
    private readonly RollingBaseline _mem = new(StabilityWindow);
    private LaunchAnalysis? _result;

    public LaunchSegmenter(
        IPortAllocator portAllocator,
        ILaunchHttpProbe httpProbe,
        WebServerProfile? webServer,
        DateTimeOffset startedAt)
    {
        _ports = portAllocator;
        _httpProbe = httpProbe;
        _expectedPort = webServer?.PreferredPort;
        _startTs = startedAt;
        _lastTs = startedAt;
    }

    public bool LaunchPhaseEnded { get { lock (_lock) return _ended; } }
    public LaunchAnalysis? Result { get { lock (_lock) return _result; } }

    public void Observe(ResourceSnapshot snapshot)
    {
        lock (_lock)
        {
            // After the launch ends, further samples and the analysis result stay frozen.
            if (_ended) return;
            _lastTs = snapshot.Timestamp;
            _samples++;
            var elapsedMs = ElapsedMs(snapshot.Timestamp);

            if (snapshot.CpuPercent > _peakCpuPercent) _peakCpuPercent = snapshot.CpuPercent;
            if (snapshot.WorkingSetBytes > _peakMemoryBytes) _peakMemoryBytes = snapshot.WorkingSetBytes;

            _cpu.Add(snapshot.CpuPercent);
            _mem.Add(snapshot.WorkingSetBytes);

            // Readiness is checked before settle so that a ready time found on this sample is used
            // if the launch ends on the same sample.
            if (!_readyAtMs.HasValue)
                DetectReadiness(snapshot, elapsedMs);

            if (IsSettled(snapshot))
            {
                _settleHeld++;
                if (_settleHeld >= StabilityHoldSamples)
                {
                    var byCpu = CpuStable();
                    // Settle is credited to CPU when CPU is stable, even if memory also plateaued.
                    EndLaunch(byCpu ? LaunchDetectionMethod.CpuStable : LaunchDetectionMethod.MemoryPlateau, elapsedMs);
                    return;
                }
            }
            else _settleHeld = 0;

            // The hard cap applies only when settle did not end the launch on this sample.
            if (elapsedMs >= HardCapSeconds * 1000)
                EndLaunch(LaunchDetectionMethod.HardCap, elapsedMs);
        }
    }

    // Match stack readiness markers in captured stdout/stderr.
    public void ObserveLog(string line, DateTimeOffset timestamp)
    {
        if (string.IsNullOrEmpty(line)) return;
        lock (_lock)
        {
            // Only the first marker counts; later lines cannot move the ready time.
            if (_ended || _readyAtMs.HasValue) return;
            if (!LaunchReadyMarkers.IsReadinessMarker(line)) return;
            SetReady(LaunchDetectionMethod.LogMarker, ElapsedMs(timestamp));
        }
    }

    public void Complete()
    {
        lock (_lock)
        {
            if (_ended) return;
            EndLaunch(LaunchDetectionMethod.ProcessExit, ElapsedMs(_lastTs));
        }
    }

    /// <summary>
    /// Clamped at zero so a timestamp before start never yields negative durations.
    /// </summary>
    private int ElapsedMs(DateTimeOffset ts)
        => (int)Math.Max(0, (ts - _startTs).TotalMilliseconds);

    /// <summary>
    /// MAD band of 2 points around a median of at most 30%; a high but flat CPU load does not count
    /// as settled.
    /// </summary>
    private bool CpuStable() => _cpu.IsWarm && _cpu.MadScaled() <= StabilityCpuMad && _cpu.Median() <= StabilityCpuCeiling;

    private bool MemoryPlateau()
    {
        if (!_mem.IsWarm) return false;
        var med = _mem.Median();
        if (med <= 0) return false;
        // Relative MAD: a 3% spread tolerance scales with process size. Example: 200 MB median
        // allows about 6 MB.
        return _mem.MadScaled() / med <= MemoryPlateauRelativeMad;
    }

    // Either CPU is flat OR memory is on a plateau, with disk back at background. Once either
    // signal stabilizes the launch transient is considered over.
    private bool IsSettled(ResourceSnapshot snapshot)
    {
        // Heavy disk reads veto settle even when CPU and memory look flat.
        if (snapshot.DiskReadBytesPerSec > DiskBusyBytesPerSec) return false;
        return CpuStable() || MemoryPlateau();
    }

    private void DetectReadiness(ResourceSnapshot snapshot, int elapsedMs)
    {
        // The port is polled every few samples; a successful HTTP probe confirms the bind.
        if (!_expectedPort.HasValue || _ports is null) return;
        var port = _expectedPort.Value;

        // A successful probe is picked up on the next sample, since the probe completes outside
        // Observe.
        if (_httpResponded)
        {
            SetReady(LaunchDetectionMethod.HttpReady, elapsedMs);
            return;
        }

        // Bind observed but HTTP probe hasn't returned yet — after the wait window, fall back to
        // bind-time readiness so an app whose first GET hangs still gets a sensible ready time.
        // The HTTP responder, if it succeeds later, won't change anything because _readyAtMs is
        // already set.
        if (_portBoundAtMs is { } portBoundTime && elapsedMs - portBoundTime >= PortBindHttpFallbackMs)
        {
            SetReady(LaunchDetectionMethod.PortBind, portBoundTime);
            return;
        }

        // Port checks run only every fourth sample to limit their cost.
        if ((_samples % ReadinessProbeIntervalSamples) != 0) return;

        bool busy;
        try { busy = !_ports.IsPortFree(port); }
        catch { busy = false; }
        if (!busy) return;

        // Keeps the first bind time; later polls don't move it.
        _portBoundAtMs ??= elapsedMs;

        if (_httpProbe is null)
        {
            SetReady(LaunchDetectionMethod.PortBind, _portBoundAtMs.Value);
            return;
        }

        // At most one HTTP probe runs at a time; its result is read under the lock.
        if (_httpProbeInFlight) return;
        _httpProbeInFlight = true;
        // Fire-and-forget: the probe completes on another thread and touches shared state only
        // inside the lock.
        _ = ProbeHttpAsync(port);
    }

    private async Task ProbeHttpAsync(int port)
    {
        var ok = false;
        try
        {
            ok = await _httpProbe!.IsRespondingAsync(port).ConfigureAwait(false);
        }
        catch
        {
            // best-effort — leave ok=false; readiness falls through to PortBind after the fallback window
        }
        finally
        {
            lock (_lock)
            {
                if (ok) _httpResponded = true;
                _httpProbeInFlight = false;
            }
        }
    }

    private void SetReady(LaunchDetectionMethod method, int atMs)
    {
        if (_readyAtMs.HasValue) return;
        _readyAtMs = atMs;
        _readyMethod = method;
    }

    private void EndLaunch(LaunchDetectionMethod endMethod, int elapsedMs)
    {
        _ended = true;
        // Settle time is recorded only when the end came from a settle method, not from the cap or
        // session end.
        int? settleAt = endMethod.IsSettle() ? elapsedMs : null;
        int launchDuration;
        LaunchDetectionMethod effective;
        // A ready signal takes precedence: its time and method define the launch duration even if
        // settle came later.
        if (_readyAtMs is { } ready)
        {
            launchDuration = ready;
            effective = _readyMethod;
        }
        else
        {
            launchDuration = elapsedMs;
            effective = endMethod;
        }
        _result = new LaunchAnalysis(
            PeakCpuPercent: _peakCpuPercent,
            PeakMemoryBytes: _peakMemoryBytes,
            LaunchDurationMs: launchDuration,
            ReadyAtMs: _readyAtMs,
            SettleAtMs: settleAt,
            Method: effective);
    }
}

// Unlicensed sessions: no launch baseline, no settle/readiness work.
internal sealed class SilentLaunchSegmenter : ILaunchSegmenter
{
    /// <summary>
    /// Stateless, so one shared instance serves every unlicensed session; reports the launch phase
    /// as already ended.
    /// </summary>
    public static readonly SilentLaunchSegmenter Instance = new();

    public bool LaunchPhaseEnded => true;
    public LaunchAnalysis? Result => null;

    public void Observe(ResourceSnapshot snapshot) { }
    public void ObserveLog(string line, DateTimeOffset timestamp) { }
    public void Complete() { }
}

internal sealed class LaunchSegmenterFactory : ILaunchSegmenterFactory
{
    private readonly IPortAllocator _ports;
    private readonly ILaunchHttpProbe _httpProbe;
    private readonly ILicenseService _license;

    public LaunchSegmenterFactory(
        IPortAllocator ports,
        ILaunchHttpProbe httpProbe,
        ILicenseService license)
    {
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
        _httpProbe = httpProbe ?? throw new ArgumentNullException(nameof(httpProbe));
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public ILaunchSegmenter CreateForSession(
        Guid sessionId,
        LaunchRequest request,
        WebServerProfile? webServer,
        DateTimeOffset startedAt)
    {
        // Unlicensed sessions get the no-op segmenter, so no port polling or HTTP probing happens.
        if (!_license.IsPro) return SilentLaunchSegmenter.Instance;
        return new LaunchSegmenter(_ports, _httpProbe, webServer, startedAt);
    }
}
