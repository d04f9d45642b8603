using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using Dallazo.Core.Abstractions;
using Microsoft.Diagnostics.Tracing.Session;

namespace Dallazo.Core.Windows.SystemInfo;

[SupportedOSPlatform("windows")]
internal sealed class WindowsFrameRateSampler : IFrameRateSampler, IDisposable
{
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");

    // The OS's own composite/overlay/shell "presenters". They draw windows and
    // the cursor, NOT the app's frames, so their cadence (a steady ~60 for the
    // desktop composite) must never be counted as frame rate.
    private static readonly HashSet<string> ExcludedPresenters = new(StringComparer.OrdinalIgnoreCase)
    {
        "dwm", "explorer", "applicationframehost", "searchhost", "searchapp",
        "shellexperiencehost", "startmenuexperiencehost", "textinputhost",
        "sihost", "lockapp", "widgets", "ambihmonitor",
    };

    // Measurement window: ~1 s of timestamps for the frame cadence. Full
    // screen, the game is the only swap-chain presenter (everything is
    // composited into one buffer), so once we drop the OS presenters the DXGI
    // stream IS the game. Keep/stale bounds are just edge cleanup.
    private const long WindowTicks = TimeSpan.TicksPerSecond;            // 1 s
    private const long KeepTicks = 3 * TimeSpan.TicksPerSecond;          // 3 s
    private const long StaleTicks = WindowTicks * 5 / 2;                 // 2.5 s
    private const int MaxQueued = 16384;
    private const int MinFramesForReading = 3;
    private const double MaxReasonableFps = 1000.0;

    private readonly object _gate = new();
    private readonly Queue<(long ticks, int pid)> _presents = new();
    private readonly Dictionary<int, string> _pidNameCache = new();

    private long _newestTicks;

    private TraceEventSession? _session;
    private Thread? _pump;
    private bool _started;
    private bool _failed;
    private bool _disposed;

    public double? CurrentFps
    {
        get
        {
            EnsureStarted();
            if (_failed) return null;

            List<(long ticks, int pid)> snapshot;
            long now;

            lock (_gate)
            {
                if (_presents.Count == 0) return null;

                // The window is anchored to the newest event seen, not to the current time, so a
                // brief delivery lag does not shrink the count.
                now = _newestTicks;

                // Keep-window edge only — does NOT define FPS.
                long keepCutoff = now - KeepTicks;
                // The queue is ordered by arrival, not by timestamp, so trimming stops at the
                // first in-range entry and older stragglers behind it stay until a later call.
                while (_presents.Count > 0 && _presents.Peek().ticks < keepCutoff)
                {
                    _presents.Dequeue();
                }

                // Staleness is judged against wall-clock UTC, not the newest event, so a paused or
                // exited game stops reporting after 2.5 s instead of repeating its last cadence.
                if (DateTime.UtcNow.Ticks - now > StaleTicks)
                {
                    return null;
                }

                long cutoff = now - WindowTicks;
                snapshot = new List<(long, int)>(_presents.Count);
                foreach (var entry in _presents)
                {
                    if (entry.ticks >= cutoff) snapshot.Add((entry.ticks, entry.pid));
                }
            }

            // Group by PID: a swap-chain presenter uses no D3D/DXGI resources, so
            // this is its ONLY DXGI signal. Drop the OS presenters, then take the
            // busiest remaining process — the game. Per-process cadence, not the
            // whole system.
            var stats = new Dictionary<int, (int count, long min, long max)>();
            foreach (var entry in snapshot)
            {
                long ticks = entry.ticks;
                int pid = entry.pid;
                if (pid <= 0) continue;
                if (stats.TryGetValue(pid, out var s))
                {
                    stats[pid] = (s.count + 1, Math.Min(s.min, ticks), Math.Max(s.max, ticks));
                }
                else
                {
                    stats[pid] = (1, ticks, ticks);
                }
            }

            int gamePid = 0;
            int gameCount = 0;
            (long min, long max) gameSpan = default;
            foreach (var kv in stats)
            {
                // Filtering low counts first avoids resolving process names for one-off
                // presenters.
                if (kv.Value.count < MinFramesForReading) continue;
                if (IsExcludedPresenter(kv.Key)) continue;
                // Strictly greater keeps the first process found on a tie; dictionary order
                // decides which one that is.
                if (kv.Value.count > gameCount)
                {
                    gameCount = kv.Value.count;
                    gamePid = kv.Key;
                    gameSpan = (kv.Value.min, kv.Value.max);
                }
            }

            if (gamePid == 0 || gameCount < MinFramesForReading)
            {
                return null;
            }

            // Inclusive span from the first to the last present of the chosen process inside the 1
            // s window; a single-tick span gives zero seconds and is rejected below.
            double spanTicks = gameSpan.max - gameSpan.min;
            double seconds = spanTicks / TimeSpan.TicksPerSecond;
            if (seconds <= 0.0)
            {
                // Backlog flush: do not guess — unreadable this cycle.
                return null;
            }

            // N frames spanning T seconds carry N-1 inter-frame intervals.
            double fps = (gameCount - 1) / seconds;
            // Values above 1000 are discarded as implausible rather than clamped.
            if (fps > MaxReasonableFps) return null;

            return fps;
        }
    }

    /// <summary>
    /// Names are cached per PID for the sampler's lifetime; a reused PID keeps its first resolved
    /// name. Called only from the getter, outside the lock.
    /// </summary>
    private bool IsExcludedPresenter(int pid)
    {
        if (!_pidNameCache.TryGetValue(pid, out var name))
        {
            name = ResolveProcessName(pid);
            _pidNameCache[pid] = name;
        }

        // Unresolvable (gone or access-denied): treat as a non-game so a lone,
        // busier DXGI presenter we cannot identify can't win.
        return name.Length == 0 || ExcludedPresenters.Contains(name);
    }

    private static string ResolveProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            return string.Empty;
        }
    }

    private void EnsureStarted()
    {
        // Unlocked fast path; the checks are repeated under the lock so only one caller creates
        // the session.
        if (_started || _failed || _disposed) return;

        lock (_gate)
        {
            if (_started || _failed || _disposed) return;

            try
            {
                // The process ID in the name keeps two running instances from colliding on a
                // session name.
                string sessionName = "DallazoFpsSession-" + Environment.ProcessId;
                _session = new TraceEventSession(
                    sessionName,
                    TraceEventSessionOptions.Create)
                {
                    StopOnDispose = true,
                };

                _session.EnableProvider(
                    DxgiProvider,
                    Microsoft.Diagnostics.Tracing.TraceEventLevel.Informational,
                    ulong.MaxValue);

                _session.Source.Dynamic.All += OnEvent;

                // Source.Process() blocks until the session stops, so it runs on its own
                // background thread that will not hold the process open.
                _pump = new Thread(PumpLoop)
                {
                    IsBackground = true,
                    Name = "Dallazo-FPS-ETW",
                };
                _pump.Start();
                _started = true;
            }
            catch
            {
                // A failed start is permanent: CurrentFps returns null from then on and no retry
                // is made.
                _failed = true;
                try { _session?.Dispose(); } catch { }
                _session = null;
            }
        }
    }

    private void PumpLoop()
    {
        try
        {
            _session?.Source.Process();
        }
        catch
        {
            // Process() ends when the session is stopped on dispose.
        }
    }

    private void OnEvent(Microsoft.Diagnostics.Tracing.TraceEvent data)
    {
        // Only Start-opcode events are recorded, one timestamp per presentation.
        if (data.Opcode != Microsoft.Diagnostics.Tracing.TraceEventOpcode.Start) return;

        // Each timestamp carries its presenting PID so CurrentFps can compute
        // per-process cadence. 0 means "unknown" and is never counted.
        int pid = data.ProcessID;
        if (pid <= 0) return;

        // Stored as UTC ticks so they compare directly with DateTime.UtcNow in the staleness
        // check.
        long ticks = data.TimeStamp.ToUniversalTime().Ticks;

        lock (_gate)
        {
            _presents.Enqueue((ticks, pid));

            if (ticks > _newestTicks)
            {
                _newestTicks = ticks;
            }

            // Caps memory if CurrentFps is not polled; the oldest entries are dropped first.
            while (_presents.Count > MaxQueued)
            {
                _presents.Dequeue();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before teardown so EnsureStarted will not create a new session afterwards.
        _disposed = true;

        try
        {
            // Stop the kernel session first so Source.Process() unblocks and
            // the pump thread exits cleanly instead of being left dangling on a
            // dead session.
            _session?.Dispose();
        }
        catch
        {
            // swallow — teardown must never throw
        }

        _session = null;
    }
}
