using System.Collections.Concurrent;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Stats;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Owns the live sessions. A registered session is stored at once (so a crash leaves an open row
/// that the next start recovers as orphaned), recorded while it runs — every monitoring sample goes
/// to the launch segmenter, the anomaly detector, the peak detector and the interval rollup — and
/// stored again with its aggregates, launch analysis and regression findings when it exits.
/// </summary>
public sealed class SessionManager : ISessionLifecycleEvents
{
    /// <summary>Machine CPU percent above which a held run of samples takes a peak snapshot.</summary>
    private const double CpuPeakThresholdPercent = 90.0;
    /// <summary>
    /// The newest samples are kept for a peak's raw window. Older ones drop off past this count.
    /// </summary>
    private const int PeakRawWindowSamples = 60;
    /// <summary>
    /// The number of log lines stored with each peak snapshot.
    /// </summary>
    private const int PeakLogTailLines = 50;

    private readonly ISessionStore _sessions;
    private readonly ISessionIntervalStore _intervals;
    private readonly IPeakSnapshotStore _peaks;
    private readonly IAnomalyStore _anomalies;
    private readonly IAnomalyHub _anomalyHub;
    private readonly IAnomalyDetectorFactory _detectors;
    private readonly ILaunchSegmenterFactory _segmenters;
    private readonly IRegressionAnalyzer _regression;
    private readonly IProjectStore _projects;
    private readonly IGitService _git;
    private readonly IServiceProvider _services;
    private readonly ILogger<SessionManager> _logger;
    /// <summary>
    /// Keyed by session id. An entry stays until its exit has been stored.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ActiveSession> _active = new();
    /// <summary>
    /// Started in the constructor with that moment as cutoff. RegisterAsync awaits it, so recovery
    /// finishes before any new open row is written. It logs its own failures, so awaiting never
    /// throws.
    /// </summary>
    private readonly Task _recovery;

    public SessionManager(
        ISessionStore sessions,
        ISessionIntervalStore intervals,
        IPeakSnapshotStore peaks,
        IAnomalyStore anomalies,
        IAnomalyHub anomalyHub,
        IAnomalyDetectorFactory detectors,
        ILaunchSegmenterFactory segmenters,
        IRegressionAnalyzer regression,
        IProjectStore projects,
        IGitService git,
        IServiceProvider services,
        ILogger<SessionManager> logger)
    {
        _sessions = sessions;
        _intervals = intervals;
        _peaks = peaks;
        _anomalies = anomalies;
        _anomalyHub = anomalyHub;
        _detectors = detectors;
        _segmenters = segmenters;
        _regression = regression;
        _projects = projects;
        _git = git;
        _services = services;
        _logger = logger;
        // Rows still open at start belong to a previous run that ended without recording the exit.
        _recovery = RecoverOrphansAsync(DateTimeOffset.UtcNow);
    }

    public event EventHandler<IProcessSession>? SessionStarted;

    public event EventHandler<IProcessSession>? SessionExited;

    public IEnumerable<IProcessSession> ActiveSessions => _active.Values.Select(a => a.Session);

    /// <summary>
    /// Only sessions still in _active. The first match wins.
    /// </summary>
    public IProcessSession? GetActiveSessionForProject(Guid projectId) =>
        _active.Values.FirstOrDefault(a => a.ProjectId == projectId)?.Session;

    public Guid? GetProjectId(Guid sessionId) =>
        _active.TryGetValue(sessionId, out var a) ? a.ProjectId : null;

    /// <summary>
    /// Takes ownership of a launched session: stores it, raises <see cref="SessionStarted"/>,
    /// records it while it runs and stores its outcome when it exits.
    /// </summary>
    public async Task RegisterAsync(IProcessSession session, Guid? projectId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _recovery.ConfigureAwait(false);

        // With no project id, or a project not found, there is no git info and no web server
        // profile.
        var project = projectId is { } pid ? await _projects.GetAsync(pid, cancellationToken).ConfigureAwait(false) : null;
        // A git failure yields null, and registration goes on without branch or commit.
        var git = project is null ? null : await TryGetGitAsync(project.Directory, cancellationToken).ConfigureAwait(false);
        var head = git?.RecentCommits.Count > 0 ? git.RecentCommits[0] : null;

        var persisted = new PersistedSession(
            Id: session.Id,
            DisplayName: project?.Name ?? Path.GetFileName(session.Request.Executable),
            Request: session.Request,
            StartedAt: session.StartedAt,
            ExitedAt: null,
            ExitCode: null,
            AppliedProfile: session.Request.Throttling ?? ThrottlingProfile.Unlimited,
            ProjectId: projectId,
            GitBranch: git?.CurrentBranch,
            GitCommit: head?.Sha,
            GitCommitSubject: head?.Subject);
        // If this save throws, the session never enters _active, so no watcher or recording runs
        // for it.
        await _sessions.SaveAsync(persisted, cancellationToken).ConfigureAwait(false);

        var active = new ActiveSession(session, projectId, persisted, new SessionRecorder(
            _segmenters.CreateForSession(session.Id, session.Request, project?.WebServer, session.StartedAt),
            _detectors.CreateForSession(session.Id, projectId ?? Guid.Empty),
            new PeakDetector(PeakTriggerMetric.Cpu, CpuPeakThresholdPercent),
            new SessionIntervalRollup(Math.Max(1, project?.IntervalSnapshotSeconds ?? 5))));
        // Added before SessionStarted, so handlers can already find it through GetProjectId or
        // GetActiveSessionForProject.
        _active[session.Id] = active;

        // The hub is resolved here, not injected: it subscribes to this manager's events itself.
        // Resolving it before SessionStarted lets it create the session's engine on that event.
        var hub = _services.GetService<IMonitoringHub>();
        RaiseSafely(SessionStarted, session);
        active.Subscriptions.Add(session.SubscribeLogs(entry => active.Recorder.ObserveLog(entry)));
        // Without a monitoring hub there are no samples, so the stored aggregates stay null.
        if (hub is not null)
        {
            active.Subscriptions.Add(hub.Subscribe(session.Id, snapshot => OnSampled(active, snapshot)));
        }

        // Not awaited. WatchAsync logs its own wait, save and dispose failures.
        _ = WatchAsync(active);
    }

    /// <summary>
    /// Stops a running session; it is stored as manually stopped when it exits.
    /// </summary>
    public async Task StopAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // An unknown or already removed session id is a no-op.
        if (!_active.TryGetValue(sessionId, out var active)) return;
        // Set before terminating, so the exit record sees it even when the process exits at once.
        active.ManuallyStopped = true;
        await active.Session.TerminateAsync(cancellationToken).ConfigureAwait(false);
    }

    private void OnSampled(ActiveSession active, SessionSnapshot snapshot)
    {
        SampleOutcome outcome;
        lock (active.Recorder)
        {
            // Finished is checked under the recorder lock. A sample racing the exit is dropped
            // instead of following Complete.
            if (active.Finished) return;
            outcome = active.Recorder.Observe(snapshot, active.Session.Id);
        }

        // Saves run in the background, each logged on failure. An anomaly is published even when
        // its save failed.
        foreach (var anomaly in outcome.Anomalies)
        {
            _ = SaveAnomalyAsync(anomaly);
        }
        if (outcome.Interval is { } interval)
        {
            _ = SaveQuietlyAsync(() => _intervals.SaveAsync(interval), "interval");
        }
        if (outcome.Peak is { } firing)
        {
            // Built outside the lock from the copied window, so later samples cannot change it.
            var peak = BuildPeak(active, snapshot, firing, outcome.RawWindow);
            _ = SaveQuietlyAsync(() => _peaks.SaveAsync(peak), "peak snapshot");
        }
    }

    private async Task WatchAsync(ActiveSession active)
    {
        var session = active.Session;
        try
        {
            // A failed wait is logged and treated as the exit.
            await session.WaitForExitAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Waiting for session {SessionId} failed", session.Id);
        }

        SessionIntervalSnapshot? lastInterval;
        SessionAggregateStats? aggregates;
        lock (active.Recorder)
        {
            // Set in the same lock as Complete, so no sample is observed after the final interval.
            active.Finished = true;
            lastInterval = active.Recorder.Complete(session.Id);
            aggregates = active.Recorder.BuildAggregates();
        }
        // Disposed only after Finished is set. A callback arriving in between is ignored by
        // OnSampled.
        foreach (var sub in active.Subscriptions) sub.Dispose();

        var final = active.Persisted with
        {
            ExitedAt = session.ExitedAt ?? DateTimeOffset.UtcNow,
            ExitCode = session.ExitCode,
            Aggregates = aggregates,
            WasManuallyStopped = active.ManuallyStopped,
        };
        try
        {
            // A failure here skips the session row and the regression analysis. The error is
            // logged, not thrown.
            if (lastInterval is not null) await _intervals.SaveAsync(lastInterval).ConfigureAwait(false);
            await _sessions.SaveAsync(final).ConfigureAwait(false);
            // Regression runs only for sessions that have a project and that
            // RegressionImpactCalculator accepts.
            if (active.ProjectId is { } projectId && RegressionImpactCalculator.IsScoreable(final))
            {
                foreach (var anomaly in await _regression.AnalyzeAsync(final, projectId).ConfigureAwait(false))
                {
                    await SaveAnomalyAsync(anomaly).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Recording the exit of session {SessionId} failed", session.Id);
        }

        // Removed only after the exit is stored. SessionExited follows, and disposal comes last.
        _active.TryRemove(session.Id, out _);
        RaiseSafely(SessionExited, session);
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Disposing session {SessionId} failed", session.Id); }
    }

    private async Task SaveAnomalyAsync(Anomaly anomaly)
    {
        await SaveQuietlyAsync(() => _anomalies.SaveAsync(anomaly), "anomaly").ConfigureAwait(false);
        // Published even when the save failed.
        _anomalyHub.Publish(anomaly);
    }

    private async Task SaveQuietlyAsync(Func<Task> save, string what)
    {
        try { await save().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "Saving a session {What} failed", what); }
    }

    private static PeakSnapshot BuildPeak(ActiveSession active, SessionSnapshot snapshot, PeakFiring firing, IReadOnlyList<ResourceSnapshot> window)
    {
        var first = window.Count > 0 ? window[0].Timestamp : snapshot.Aggregate.Timestamp;
        // The average spacing of window samples in whole seconds, at least 1. 60 samples over 118
        // s give 118 / 59 = 2.
        var step = window.Count > 1
            ? Math.Max(1, (int)Math.Round((window[^1].Timestamp - first).TotalSeconds / (window.Count - 1)))
            : 1;
        var payload = new PeakSnapshotPayload(
            PeakSnapshotPayload.CurrentSchema,
            active.Session.SnapshotLogTail(PeakLogTailLines),
            snapshot.Processes,
            snapshot.Connections,
            new PeakRawWindow(
                first,
                step,
                window.Select(s => s.CpuPercent).ToArray(),
                window.Select(s => s.WorkingSetBytes).ToArray(),
                window.Select(s => s.DiskReadBytesPerSec).ToArray(),
                window.Select(s => s.DiskWriteBytesPerSec).ToArray(),
                window.Select(s => s.NetworkSentBytesPerSec).ToArray(),
                window.Select(s => s.NetworkReceivedBytesPerSec).ToArray()));
        return new PeakSnapshot(
            Guid.NewGuid(),
            active.Session.Id,
            snapshot.Aggregate.Timestamp,
            firing.Metric,
            firing.Value,
            firing.Threshold,
            firing.HeldSamples * step,
            payload);
    }

    private async Task<GitStatus?> TryGetGitAsync(string directory, CancellationToken cancellationToken)
    {
        try
        {
            return await _git.GetStatusAsync(directory, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Reading git status of {Directory} failed", directory);
            return null;
        }
    }

    private async Task RecoverOrphansAsync(DateTimeOffset olderThan)
    {
        try
        {
            var recovered = await _sessions.RecoverOrphanedSessionsAsync(olderThan).ConfigureAwait(false);
            if (recovered > 0) _logger.LogInformation("Recovered {Count} orphaned sessions", recovered);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recovering orphaned sessions failed");
        }
    }

    /// <summary>
    /// Each handler is called separately, so one throwing does not skip the rest.
    /// </summary>
    private void RaiseSafely(EventHandler<IProcessSession>? handler, IProcessSession session)
    {
        if (handler is null) return;
        foreach (var h in handler.GetInvocationList().Cast<EventHandler<IProcessSession>>())
        {
            try { h(this, session); }
            catch (Exception ex) { _logger.LogWarning(ex, "A session lifecycle handler threw for {SessionId}", session.Id); }
        }
    }

    private sealed class ActiveSession(IProcessSession session, Guid? projectId, PersistedSession persisted, SessionRecorder recorder)
    {
        public IProcessSession Session { get; } = session;
        public Guid? ProjectId { get; } = projectId;
        public PersistedSession Persisted { get; } = persisted;
        public SessionRecorder Recorder { get; } = recorder;
        public List<IDisposable> Subscriptions { get; } = new();
        /// <summary>
        /// Written by StopAsync and read by WatchAsync on other threads.
        /// </summary>
        public volatile bool ManuallyStopped;
        /// <summary>
        /// Guarded by the recorder lock, not by volatile.
        /// </summary>
        public bool Finished;
    }

    /// <summary>
    /// RawWindow is empty unless a peak fired on this sample.
    /// </summary>
    private readonly record struct SampleOutcome(
        IReadOnlyList<Anomaly> Anomalies,
        SessionIntervalSnapshot? Interval,
        PeakFiring? Peak,
        IReadOnlyList<ResourceSnapshot> RawWindow);

    /// <summary>
    /// Per-session accumulation of samples into aggregates. Callers serialize access by locking it.
    /// </summary>
    private sealed class SessionRecorder(
        ILaunchSegmenter segmenter,
        IAnomalyDetector detector,
        PeakDetector cpuPeaks,
        SessionIntervalRollup rollup)
    {
        private readonly List<double> _cpu = new();
        private readonly Queue<ResourceSnapshot> _window = new();
        private bool _launchEnded;
        private double _cpuSum, _coresSum, _peakCpu, _peakCores, _gpuSum, _peakGpu;
        private long _memSum, _peakMem, _freqSum, _peakFreq, _vramSum, _peakVram, _sharedSum, _peakShared;
        private long _peakDiskRead, _peakDiskWrite, _peakNetSent, _peakNetRecv;
        private double _diskReadBytes, _diskWriteBytes, _netSentBytes, _netRecvBytes;
        private int _freqCount, _gpuCount, _vramCount;
        private string? _gpuName;
        private DateTimeOffset? _last;

        public void ObserveLog(LogEntry entry)
        {
            // Locks the same object the manager locks around Observe and Complete, so the
            // segmenter never sees a log line and a sample at once.
            lock (this) { segmenter.ObserveLog(entry.Text, entry.Timestamp); }
        }

        public SampleOutcome Observe(SessionSnapshot snapshot, Guid sessionId)
        {
            var s = snapshot.Aggregate;
            segmenter.Observe(s);
            // The launch flag is the state before this sample, so the sample that ends the phase
            // still counts as launch.
            var anomalies = detector.Observe(s, isLaunchPhase: !_launchEnded);
            if (!_launchEnded && segmenter.LaunchPhaseEnded)
            {
                _launchEnded = true;
                detector.OnLaunchPhaseEnded();
            }

            // Rates are integrated over the time since the previous sample to give byte totals.
            var seconds = _last is { } last ? Math.Max(0, (s.Timestamp - last).TotalSeconds) : 0;
            _last = s.Timestamp;
            // The first sample, or a clock going backwards, adds nothing. 1,000,000 B/s held for 2
            // s adds 2,000,000 bytes.
            _diskReadBytes += s.DiskReadBytesPerSec * seconds;
            _diskWriteBytes += s.DiskWriteBytesPerSec * seconds;
            _netSentBytes += s.NetworkSentBytesPerSec * seconds;
            _netRecvBytes += s.NetworkReceivedBytesPerSec * seconds;

            // Every sample's CPU value is kept for the percentile, one entry per sample for the
            // session's life.
            _cpu.Add(s.CpuPercent);
            _cpuSum += s.CpuPercent;
            _peakCpu = Math.Max(_peakCpu, s.CpuPercent);
            _coresSum += s.CpuCoresUsed;
            _peakCores = Math.Max(_peakCores, s.CpuCoresUsed);
            _memSum += s.WorkingSetBytes;
            _peakMem = Math.Max(_peakMem, s.WorkingSetBytes);
            // Samples without a frequency reading are left out of its average and peak.
            if (s.CpuFrequencyMhz > 0)
            {
                _freqSum += s.CpuFrequencyMhz;
                _freqCount++;
                _peakFreq = Math.Max(_peakFreq, s.CpuFrequencyMhz);
            }
            _peakDiskRead = Math.Max(_peakDiskRead, s.DiskReadBytesPerSec);
            _peakDiskWrite = Math.Max(_peakDiskWrite, s.DiskWriteBytesPerSec);
            _peakNetSent = Math.Max(_peakNetSent, s.NetworkSentBytesPerSec);
            _peakNetRecv = Math.Max(_peakNetRecv, s.NetworkReceivedBytesPerSec);
            // GPU and VRAM averages divide by the samples that reported them, not by the full
            // sample count.
            if (s.GpuSupported)
            {
                _gpuCount++;
                _gpuSum += s.GpuPercent;
                _peakGpu = Math.Max(_peakGpu, s.GpuPercent);
                // The first adapter name seen is kept.
                _gpuName ??= s.GpuAdapterName;
            }
            if (s.GpuVramSupported)
            {
                _vramCount++;
                _vramSum += s.GpuDedicatedVramBytes;
                _peakVram = Math.Max(_peakVram, s.GpuDedicatedVramBytes);
                _sharedSum += s.GpuSharedVramBytes;
                _peakShared = Math.Max(_peakShared, s.GpuSharedVramBytes);
            }

            // Only the newest PeakRawWindowSamples samples are kept.
            _window.Enqueue(s);
            while (_window.Count > PeakRawWindowSamples) _window.Dequeue();

            var interval = rollup.Observe(s, sessionId);
            var peak = cpuPeaks.Observe(s.CpuPercent);
            // The window is copied only when a peak fires.
            return new SampleOutcome(anomalies, interval, peak, peak is null ? Array.Empty<ResourceSnapshot>() : _window.ToArray());
        }

        public SessionIntervalSnapshot? Complete(Guid sessionId)
        {
            segmenter.Complete();
            // May be null when no partial interval is left.
            return rollup.Complete(sessionId);
        }

        /// <summary>Null when the session produced no sample.</summary>
        public SessionAggregateStats? BuildAggregates()
        {
            var n = _cpu.Count;
            // No samples means null aggregates, not zeros.
            if (n == 0) return null;
            var launch = segmenter.Result;
            return new SessionAggregateStats(
                SampleCount: n,
                PeakCpuPercent: _peakCpu,
                AvgCpuPercent: _cpuSum / n,
                P95CpuPercent: RobustStats.Percentile(_cpu, 0.95),
                PeakMemoryBytes: _peakMem,
                AvgMemoryBytes: _memSum / n,
                PeakDiskReadBps: _peakDiskRead,
                PeakDiskWriteBps: _peakDiskWrite,
                TotalDiskReadBytes: (long)_diskReadBytes,
                TotalDiskWriteBytes: (long)_diskWriteBytes,
                PeakNetSentBps: _peakNetSent,
                PeakNetReceivedBps: _peakNetRecv,
                TotalNetSentBytes: (long)_netSentBytes,
                TotalNetReceivedBytes: (long)_netRecvBytes,
                LaunchPeakCpuPercent: launch?.PeakCpuPercent,
                LaunchPeakMemoryBytes: launch?.PeakMemoryBytes,
                LaunchDurationMs: launch?.LaunchDurationMs,
                TimeToSteadyStateMs: launch?.SettleAtMs,
                AvgCpuCoresUsed: _coresSum / n,
                PeakCpuCoresUsed: _peakCores,
                AvgCpuFrequencyMhz: _freqCount > 0 ? _freqSum / _freqCount : null,
                PeakCpuFrequencyMhz: _freqCount > 0 ? _peakFreq : null,
                PeakGpuPercent: _gpuCount > 0 ? _peakGpu : null,
                AvgGpuPercent: _gpuCount > 0 ? _gpuSum / _gpuCount : null,
                PeakGpuDedicatedVramBytes: _vramCount > 0 ? _peakVram : null,
                AvgGpuDedicatedVramBytes: _vramCount > 0 ? _vramSum / _vramCount : null,
                PeakGpuSharedVramBytes: _vramCount > 0 ? _peakShared : null,
                AvgGpuSharedVramBytes: _vramCount > 0 ? _sharedSum / _vramCount : null,
                GpuAdapterName: _gpuName,
                LaunchTimeToReadyMs: launch?.ReadyAtMs,
                LaunchDetectionMethod: launch?.Method);
        }
    }
}
