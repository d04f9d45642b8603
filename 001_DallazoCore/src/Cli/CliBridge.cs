using System.Buffers;
using System.Threading.Channels;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Cli;

public sealed class CliBridge : ICliBridge
{
    private readonly ProjectManager _projects;
    private readonly SessionManager _sessions;
    private readonly IProjectInspector _inspector;
    private readonly IShellResolver _shells;
    private readonly ISessionStore _sessionStore;
    private readonly IMonitoringHub _monitoringHub;
    private readonly IAnomalyStore _anomalyStore;
    private readonly IProjectBaselineService _baseline;
    private readonly ITerminalSessionFactory _terminalFactory;
    private readonly ITerminalProcessRegistrar _terminalRegistrar;
    private readonly IFeatureGate _featureGate;
    private readonly IMainWindowActivator _mainWindowActivator;
    private readonly IGlobalOverlayControl _overlay;
    private readonly ILogger<CliBridge> _logger;

    public CliBridge(
        ProjectManager projects,
        SessionManager sessions,
        IProjectInspector inspector,
        IShellResolver shells,
        ISessionStore sessionStore,
        IMonitoringHub monitoringHub,
        IAnomalyStore anomalyStore,
        IProjectBaselineService baseline,
        ITerminalSessionFactory terminalFactory,
        ITerminalProcessRegistrar terminalRegistrar,
        IFeatureGate featureGate,
        IMainWindowActivator mainWindowActivator,
        IGlobalOverlayControl overlay,
        ILogger<CliBridge> logger)
    {
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _inspector = inspector ?? throw new ArgumentNullException(nameof(inspector));
        _shells = shells ?? throw new ArgumentNullException(nameof(shells));
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        _monitoringHub = monitoringHub ?? throw new ArgumentNullException(nameof(monitoringHub));
        _anomalyStore = anomalyStore ?? throw new ArgumentNullException(nameof(anomalyStore));
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _terminalFactory = terminalFactory ?? throw new ArgumentNullException(nameof(terminalFactory));
        _terminalRegistrar = terminalRegistrar ?? throw new ArgumentNullException(nameof(terminalRegistrar));
        _featureGate = featureGate ?? throw new ArgumentNullException(nameof(featureGate));
        _mainWindowActivator = mainWindowActivator ?? throw new ArgumentNullException(nameof(mainWindowActivator));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Every request gets at least one frame back. Unknown types and stray shell messages produce
    /// an ErrorEvent instead of leaving the client waiting.
    /// </summary>
    public Task HandleAsync(CliRequest request, CliResponseWriter writer, CancellationToken ct) =>
        request switch
        {
            // Ping and Activate are the side-channel GUI probes. Ping just confirms the bridge
            // is alive; Activate brings the main window forward and writes ack("activated").
            CliPingRequest => HandlePingAsync(writer, ct),
            CliActivateRequest => HandleActivateAsync(writer, ct),
            CliOverlayRequest r => HandleOverlayAsync(r, writer, ct),
            CliListRequest => HandleListAsync(writer, ct),
            CliStartRequest r => HandleStartAsync(r, writer, ct),
            CliStopRequest r => HandleStopAsync(r, writer, ct),
            CliDeleteRequest r => HandleDeleteAsync(r, writer, ct),
            CliStatusRequest r => HandleStatusAsync(r, writer, ct),
            CliHistoryRequest r => HandleHistoryAsync(r, writer, ct),
            CliDiffRequest r => HandleDiffAsync(r, writer, ct),
            CliVerifyRequest r => HandleVerifyAsync(r, writer, ct),
            CliExecRequest r => HandleExecAsync(r, writer, ct),
            CliShellRequest r => HandleShellAsync(r, writer, ct),
            // Shell input/resize messages belong to an active shell session's incoming channel.
            // If one lands here, answer with a clear ErrorEvent instead of a silent disconnect.
            CliShellInputMessage => writer.WriteAsync(new CliErrorEvent(
                "shell-input message received outside an active shell session."), ct),
            CliShellResizeMessage => writer.WriteAsync(new CliErrorEvent(
                "shell-resize message received outside an active shell session."), ct),
            _ => writer.WriteAsync(new CliErrorEvent($"Unknown request: {request.GetType().Name}"), ct)
        };

    private Task HandlePingAsync(CliResponseWriter writer, CancellationToken ct) =>
        writer.WriteAsync(new CliAckEvent("pong"), ct);

    private Task HandleActivateAsync(CliResponseWriter writer, CancellationToken ct)
    {
        // Fire-and-respond: the ack is written right after the activation request.
        _mainWindowActivator.ActivateMainWindow();
        return writer.WriteAsync(new CliAckEvent("activated"), ct);
    }

    private Task HandleOverlayAsync(CliOverlayRequest req, CliResponseWriter writer, CancellationToken ct)
    {
        // Each success branch acks with a short description of the action taken; status is
        // the only action that reports state instead ("overlay is on"/"off").
        var action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
        switch (action)
        {
            case "show":
                _overlay.Show();
                return writer.WriteAsync(new CliAckEvent("overlay shown"), ct);
            case "hide":
                _overlay.Hide();
                return writer.WriteAsync(new CliAckEvent("overlay hidden"), ct);
            case "toggle":
            case "":
                _overlay.Toggle();
                return writer.WriteAsync(new CliAckEvent("overlay toggled"), ct);
            case "status":
                return writer.WriteAsync(new CliAckEvent(_overlay.IsActive ? "overlay is on" : "overlay is off"), ct);
            default:
                // The error echoes the raw action, not the trimmed lowercase form.
                return writer.WriteAsync(new CliErrorEvent(
                    $"unknown overlay action '{req.Action}'. Use show | hide | toggle | status."), ct);
        }
    }

    private async Task HandleListAsync(CliResponseWriter writer, CancellationToken ct)
    {
        // IsRunning and SessionId come from the live session manager, not from the store.
        var projects = await _projects.ListAsync(ct).ConfigureAwait(false);
        var rows = new List<CliProjectInfo>(projects.Count);
        foreach (var p in projects)
        {
            var session = _sessions.GetActiveSessionForProject(p.Id);
            rows.Add(new CliProjectInfo(
                Id: p.Id.ToString(),
                Name: p.Name,
                Directory: p.Directory,
                LaunchCommand: p.LaunchCommand,
                IsRunning: session is not null,
                SessionId: session?.Id.ToString()));
        }

        await writer.WriteAsync(new CliProjectListEvent(rows.ToArray()), ct).ConfigureAwait(false);
    }

    private async Task HandleStartAsync(CliStartRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        // These checks run before any project lookup, so a bad path never registers a project.
        if (string.IsNullOrWhiteSpace(request.WorkingDirectory))
        {
            await writer.WriteAsync(new CliErrorEvent("Working directory is required."), ct).ConfigureAwait(false);
            return;
        }

        string directory;
        try
        {
            directory = NormalizeDirectory(request.WorkingDirectory);
        }
        catch (Exception ex)
        {
            await writer.WriteAsync(new CliErrorEvent($"Invalid directory: {ex.Message}"), ct).ConfigureAwait(false);
            return;
        }

        // Existence is checked on the normalised path, and the error shows that normalised form.
        if (!Directory.Exists(directory))
        {
            await writer.WriteAsync(new CliErrorEvent($"Directory does not exist: {directory}"), ct).ConfigureAwait(false);
            return;
        }

        // Discover by directory. Match case-insensitively on OSes that do (Windows, macOS)
        // — otherwise the user `cd`s into the same project from a different-cased path and
        // we spin up a duplicate row.
        var existing = await FindProjectByDirectoryAsync(directory, ct).ConfigureAwait(false);

        bool wasAutoRegistered = false;
        Project project;
        // When no project matches the directory, a new one is created and flagged, so the started
        // event can report WasAutoRegistered.
        if (existing is not null)
        {
            project = existing;
            // The stored command is replaced only by a non-blank value that differs, and the saved
            // copy returned by SaveAsync is used from here on. A blank command keeps the existing
            // one.
            if (!string.IsNullOrWhiteSpace(request.Command) && request.Command != existing.LaunchCommand)
            {
                project = existing with { LaunchCommand = request.Command };
                project = await _projects.SaveAsync(project, ct).ConfigureAwait(false);
            }
        }
        else
        {
            project = await AutoRegisterAsync(directory, request.Command, request.NameArg, ct)
                .ConfigureAwait(false);
            wasAutoRegistered = true;
        }

        // Three-way session dispatch:
        //   1) No active session → fall through to `RunAsync` which spawns a fresh process
        //      and emits `CliSessionStartedEvent`.
        //   2) Active session with `Source == CliShell` → the project is currently exclusive
        //      to the user's interactive shell. Give a precise error pointing them at the two
        //      real escape valves: exit the shell or `dallazo stop`.
        //   3) Active session with non-shell source → the project is already running
        //      something else. Emit `CliAlreadyRunningEvent` so the user sees the existing
        //      session's metadata in one frame.
        var existingSession = _sessions.GetActiveSessionForProject(project.Id);
        // This is captured before RunAsync so that it reflects the state when the request arrived,
        // not the session RunAsync returns.
        var weLaunchedThisSession = existingSession is null;
        if (existingSession is { Request.Source: LaunchSource.CliShell })
        {
            await writer.WriteAsync(new CliErrorEvent(
                $"Project '{project.Name}' has an active interactive shell " +
                $"(session {ShortenId(existingSession.Id)}). " +
                $"Close the shell (exit / Ctrl+D) or run `dallazo stop {project.Name}` first."
            ), ct).ConfigureAwait(false);
            return;
        }

        // A running session is reported and then tailed below; nothing is launched for it.
        if (existingSession is not null)
        {
            // Sources other than Gui and Cli use their enum name lowercased, so adding a source
            // changes the wire text automatically.
            var sourceString = existingSession.Request.Source switch
            {
                LaunchSource.Gui => "gui",
                LaunchSource.Cli => "cli",
                _ => existingSession.Request.Source.ToString().ToLowerInvariant(),
            };
            await writer.WriteAsync(new CliAlreadyRunningEvent(
                SessionId: existingSession.Id.ToString(),
                ProjectId: project.Id.ToString(),
                ProjectName: project.Name,
                LaunchSourceLabel: sourceString,
                StartedAt: existingSession.StartedAt
            ), ct).ConfigureAwait(false);
        }

        IProcessSession session;
        if (existingSession is not null)
        {
            session = existingSession;
        }
        else
        {
            try
            {
                // A launch failure is reported as an ErrorEvent. The auto-registered project, if any,
                // stays saved.
                session = await _projects.RunAsync(project, LaunchSource.Cli, plan: null, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await writer.WriteAsync(new CliErrorEvent($"Launch failed: {ex.Message}"), ct).ConfigureAwait(false);
                return;
            }

            await writer.WriteAsync(new CliSessionStartedEvent(
                SessionId: session.Id.ToString(),
                ProjectId: project.Id.ToString(),
                ProjectName: project.Name,
                WasAutoRegistered: wasAutoRegistered), ct).ConfigureAwait(false);
        }

        // Forward logs as [CliLogEvent]. A session launched here is read from its first line until
        // it exits; an attached one is tailed live (Dispose unsubscribes on exit/cancel).
        var live = Channel.CreateUnbounded<LogEntry>(new UnboundedChannelOptions { SingleReader = true });
        using var logSubscription = weLaunchedThisSession ? null : session.SubscribeLogs(entry => live.Writer.TryWrite(entry));
        var forwarding = ForwardLogsAsync(
            weLaunchedThisSession ? session.ReadLogsAsync(ct) : live.Reader.ReadAllAsync(ct), writer, ct);

        // Race session exit against client disconnect. If the client disconnects FIRST (Ctrl-C,
        // terminal-window close, broken pipe on the response stream), we treat it as an intent to
        // stop the just-launched session — otherwise the spawned command keeps running with no way
        // to reach it from the CLI. We only stop sessions we launched this request; an unrelated
        // session that was already running before the client connected stays running.
        //
        // `CliSessionExitedEvent` is only written when the session exits while the client is
        // still connected.
        try
        {
            await session.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only a session launched by this request is stopped on disconnect. When another
            // session was already active, weLaunchedThisSession is false and nothing is stopped.
            // The Running check skips the stop when the process has already exited between
            // cancellation and here.
            if (weLaunchedThisSession && session.State == SessionState.Running)
            {
                try
                {
                    // The request token is already cancelled at this point, so the stop needs its
                    // own token. Five seconds bounds how long a dead client can hold this handler
                    // open.
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await _sessions.StopAsync(session.Id, stopCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Stop-on-disconnect failed for session {SessionId}", session.Id);
                }
            }
            return;
        }

        live.Writer.TryComplete();
        await forwarding.ConfigureAwait(false);
        await writer.WriteAsync(new CliSessionExitedEvent(session.ExitCode), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes every line of <paramref name="logs"/> in order until it completes, so every line
    /// precedes the exit event.
    /// </summary>
    private static async Task ForwardLogsAsync(
        IAsyncEnumerable<LogEntry> logs,
        CliResponseWriter writer,
        CancellationToken ct)
    {
        await foreach (var entry in logs.ConfigureAwait(false))
            await writer.WriteAsync(new CliLogEvent(entry.Stream, entry.Text), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the registered project whose <c>Directory</c> matches the supplied absolute
    /// path, or <c>null</c> if none. Match is by literal path equality — no fuzzy name
    /// matching, no recursive ancestor check, because the whole point of the directory
    /// policy is "cwd dictates identity". Comparison is case-sensitive on Unix and
    /// case-insensitive on Windows / macOS to match each FS's native convention.
    /// </summary>
    private async Task<Project?> FindProjectByDirectoryAsync(string directory, CancellationToken ct)
    {
        var all = await _projects.ListAsync(ct).ConfigureAwait(false);
        foreach (var p in all)
        {
            if (string.IsNullOrWhiteSpace(p.Directory)) continue;
            string existing;
            // Stored paths that cannot be normalised are skipped, so one bad row cannot block
            // lookups for every other project.
            try { existing = NormalizeDirectory(p.Directory); }
            catch { continue; }

            // Both sides went through NormalizeDirectory, so trailing separators and relative
            // segments do not affect equality. Case folding depends on the OS.
            if (string.Equals(existing, directory, PathComparer.PathComparison))
                return p;
        }
        return null;
    }

    /// <summary>
    /// GetFullPath resolves relative input against the current process directory, not the client's.
    /// Trailing separators are stripped so "/a/b/" and "/a/b" compare equal.
    /// </summary>
    private static string NormalizeDirectory(string raw) =>
        Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Runs <see cref="IProjectInspector"/> against <paramref name="directory"/> and persists
    /// a new <see cref="Project"/> with the inspector's <c>Suggested*</c> fields populated.
    /// Fallback name is the deepest path segment — if a folder called
    /// <c>my-cool-app</c> gets picked, that's the project's friendly name unless the user
    /// passed <c>--name</c>. No collision counter — the directory uniquely identifies the
    /// project.
    /// </summary>
    private async Task<Project> AutoRegisterAsync(
        string directory,
        string? overrideCommand,
        string? overrideName,
        CancellationToken ct)
    {
        // Inspector failures should never block a launch — fall back to an empty detection so
        // `dallazo start .` still lands on the user with a blank slot to fill in the launch
        // command and name in the GUI. The user explicitly chose this directory, so refusing
        // just because the detector is confused is the wrong tradeoff.
        ProjectStackDetection detection;
        try { detection = await _inspector.InspectAsync(directory, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Inspector failed for {Dir} during auto-register; falling back to empty detection", directory);
            // After a failed inspection, the launch command comes only from the request. It may be
            // empty if none was given.
            detection = ProjectStackDetection.Empty;
        }

        // An explicit name is trimmed. The directory-derived name keeps its exact casing.
        var name = !string.IsNullOrWhiteSpace(overrideName)
            ? overrideName!.Trim()
            : Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(name))
        {
            // Root paths like `/` or `C:\` produce empty `Path.GetFileName`; fall back to a
            // generic name.
            name = "CLI project";
        }

        // Inspector hits win for rows where the user didn't supply explicit input. This is
        // why a server folder launched via `dallazo start .` lands with a runnable launch
        // command + exposed port + dependency plan instead of an empty form.
        var launchCommand = string.IsNullOrWhiteSpace(overrideCommand)
            ? detection.SuggestedLaunchCommand ?? string.Empty
            : overrideCommand!;

        // One timestamp feeds both CreatedAt and UpdatedAt so a new row reads as never edited.
        var createdAt = DateTimeOffset.UtcNow;
        var project = new Project(
            Id: Guid.NewGuid(),
            Name: name,
            Directory: directory,
            LaunchCommand: launchCommand,
            Shell: ShellKind.Default,
            EnvironmentOverrides: new Dictionary<string, string>(),
            Throttling: ThrottlingProfile.Unlimited,
            Notes: null,
            CreatedAt: createdAt,
            UpdatedAt: createdAt,
            LastRunAt: null,
            AllowInternet: true,
            IsFloatingEnabled: true,
            GitClient: GitClient.Default,
            WebServer: detection.SuggestedWebServer,
            Dependencies: detection.SuggestedDependencies,
            null,
            5,
            null,
            false,
            true,
            false);

        // The saved instance is returned, so callers use whatever SaveAsync stored.
        return await _projects.SaveAsync(project, ct).ConfigureAwait(false);
    }

    private async Task HandleStopAsync(CliStopRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No project matches '{request.ProjectRef}'."), ct).ConfigureAwait(false);
            return;
        }

        var session = _sessions.GetActiveSessionForProject(project.Id);
        if (session is null)
        {
            // A project that is not running is acknowledged, not reported as an error.
            await writer.WriteAsync(new CliAckEvent($"Project '{project.Name}' is not running."), ct).ConfigureAwait(false);
            return;
        }

        // A stop failure propagates out of the handler, unlike in delete, where it is only logged.
        await _sessions.StopAsync(session.Id, ct).ConfigureAwait(false);
        await writer.WriteAsync(new CliAckEvent($"Stopped '{project.Name}'."), ct).ConfigureAwait(false);
    }

    private async Task HandleDeleteAsync(CliDeleteRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No project matches '{request.ProjectRef}'."), ct).ConfigureAwait(false);
            return;
        }

        // Stop any live session first.
        var session = _sessions.GetActiveSessionForProject(project.Id);
        if (session is not null)
        {
            try
            {
                // A failed stop is logged and the delete still goes ahead.
                await _sessions.StopAsync(session.Id, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stop-before-delete failed for {Name}", project.Name);
            }
        }

        await _projects.DeleteAsync(project.Id, false, ct).ConfigureAwait(false);
        await writer.WriteAsync(new CliAckEvent($"Deleted '{project.Name}'."), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cross-platform path equality. Windows + macOS filesystems are case-insensitive by default
    /// — <c>C:\Users\A\proj</c> and <c>c:\users\a\proj</c> address the same directory, so a raw
    /// <c>==</c> on the strings would let two users (or two CLI invocations) register "distinct"
    /// projects that point at the same place on disk. Linux is case-sensitive; lookup is too.
    /// </summary>
    private static class PathComparer
    {
        /// <summary>
        /// This is evaluated on every access. The value depends only on the running OS.
        /// </summary>
        public static StringComparison PathComparison =>
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
    }

    /// <summary>
    /// Current state + last-known metrics for one project. Honest empty: if no active session,
    /// we still report the row + most recent persisted session for "Last" so the user sees
    /// where this project lives in history.
    /// </summary>
    private async Task HandleStatusAsync(CliStatusRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No project matches '{request.ProjectRef}'."), ct).ConfigureAwait(false);
            return;
        }

        var activeSession = _sessions.GetActiveSessionForProject(project.Id);

        CliCurrentSessionInfo? current = null;
        CliLastSessionInfo? last = null;

        if (activeSession is not null)
        {
            // The git branch is persisted on the session row. Read the newest row for the
            // project and use it only when it is the active session.
            string? gitBranch = null;
            try
            {
                var rows = await _sessionStore.LoadForProjectAsync(project.Id, limit: 1, ct).ConfigureAwait(false);
                // limit 1 returns the newest row. The branch is used only when that row is the
                // active session, so an older run's branch never appears as current.
                if (rows.Count > 0 && rows[0].Id == activeSession.Id)
                    gitBranch = rows[0].GitBranch;
            }
            catch (Exception ex)
            {
                // Branch lookup failures only drop the branch. Status is still written.
                _logger.LogDebug(ex, "Best-effort git-branch lookup failed for status({SessionId})", activeSession.Id);
            }

            // Live sample from the monitoring hub; null means "no sample yet".
            CliResourceSample? sample = null;
            // Null means no sample yet. Current is then written with LatestSample null.
            var latest = _monitoringHub.TryGetLatest(activeSession.Id);
            if (latest is not null)
            {
                var r = latest.Aggregate;
                sample = new CliResourceSample(
                    Timestamp: r.Timestamp,
                    CpuPercent: r.CpuPercent,
                    MemoryBytes: r.WorkingSetBytes,
                    DiskReadBps: r.DiskReadBytesPerSec,
                    DiskWriteBps: r.DiskWriteBytesPerSec,
                    NetSentBps: r.NetworkSentBytesPerSec,
                    NetReceivedBps: r.NetworkReceivedBytesPerSec);
            }

            current = new CliCurrentSessionInfo(
                SessionId: activeSession.Id.ToString(),
                StartedAt: activeSession.StartedAt,
                DurationMs: (long)(DateTimeOffset.UtcNow - activeSession.StartedAt).TotalMilliseconds,
                GitBranch: gitBranch,
                LatestSample: sample);
        }
        else
        {
            // Last is filled only when nothing is running. Current and Last are never both set.
            try
            {
                var rows = await _sessionStore.LoadForProjectAsync(project.Id, limit: 1, ct).ConfigureAwait(false);
                if (rows.Count > 0)
                    last = MapLastSessionInfo(rows[0]);
            }
            catch (Exception ex)
            {
                // A store failure leaves Last null, but the status event is still sent.
                _logger.LogWarning(ex, "LoadForProjectAsync failed for status({ProjectId})", project.Id);
            }
        }

        await writer.WriteAsync(new CliStatusEvent(
            ProjectId: project.Id.ToString(),
            ProjectName: project.Name,
            Directory: project.Directory,
            LaunchCommand: project.LaunchCommand,
            IsRunning: activeSession is not null,
            CurrentSession: current,
            LastSession: last), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Recent persisted sessions for a project, newest-first. <see cref="IFeatureGate.UiSessionDisplayCap"/>,
    /// when set, further clamps the requested limit.
    /// </summary>
    private async Task HandleHistoryAsync(CliHistoryRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No project matches '{request.ProjectRef}'."), ct).ConfigureAwait(false);
            return;
        }

        // The requested limit is forced into 1..1000 first, then lowered to the feature-gate cap
        // if one is set. Examples: 0 becomes 1, 5000 becomes 1000, and 50 with a cap of 20 becomes
        // 20. A cap larger than the clamped limit has no effect.
        var safeLimit = Math.Clamp(request.Limit, 1, 1000);
        if (_featureGate.UiSessionDisplayCap is { } cap && cap < safeLimit)
            safeLimit = cap;

        IReadOnlyList<PersistedSession> sessions;
        try
        {
            sessions = await _sessionStore.LoadForProjectAsync(project.Id, safeLimit, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LoadForProjectAsync failed for history({ProjectId})", project.Id);
            await writer.WriteAsync(new CliErrorEvent($"Failed to load history: {ex.Message}"), ct).ConfigureAwait(false);
            return;
        }

        // Stream as separate frames — avoids guessing the array size upfront and lets the
        // renderer paint rows as they arrive when the host is slow. CliHistorySessionEvent
        // is the per-row payload.
        foreach (var s in sessions)
        {
            // Cancellation is checked between rows, so a disconnect stops streaming mid-list by
            // throwing.
            ct.ThrowIfCancellationRequested();
            var outcome = SessionOutcomeClassifier.Classify(s);
            await writer.WriteAsync(new CliHistorySessionEvent(
                SessionId: s.Id.ToString(),
                ProjectId: project.Id.ToString(),
                StartedAt: s.StartedAt,
                ExitedAt: s.ExitedAt,
                ExitCode: s.ExitCode,
                Outcome: MapOutcomeForCli(outcome),
                ManuallyStopped: s.WasManuallyStopped,
                WasOrphaned: s.WasOrphaned,
                DurationMs: ComputeDurationMs(s),
                GitBranch: s.GitBranch,
                Aggregates: MapAggregates(s.Aggregates)), ct).ConfigureAwait(false);
        }
    }

    private static CliLastSessionInfo MapLastSessionInfo(PersistedSession s) => new(
        SessionId: s.Id.ToString(),
        StartedAt: s.StartedAt,
        ExitedAt: s.ExitedAt,
        ExitCode: s.ExitCode,
        Outcome: MapOutcomeForCli(SessionOutcomeClassifier.Classify(s)),
        ManuallyStopped: s.WasManuallyStopped,
        WasOrphaned: s.WasOrphaned,
        DurationMs: ComputeDurationMs(s),
        GitBranch: s.GitBranch,
        Aggregates: MapAggregates(s.Aggregates));

    /// <summary>
    /// Wire-normalised outcome string. Internally <see cref="SessionOutcome"/> is enum-typed
    /// for compile-time exhaustiveness; on the wire we use lowercase tokens so CLI consumers
    /// don't have to know our enum names. Anything unmapped is reported as "unknown".
    /// </summary>
    private static string MapOutcomeForCli(SessionOutcome outcome) => outcome switch
    {
        SessionOutcome.Running => "running",
        SessionOutcome.CleanShort => "success",
        SessionOutcome.CleanLong => "success",
        SessionOutcome.ManualStop => "stopped",
        SessionOutcome.CrashedEarly => "failed",
        SessionOutcome.CrashedDuringLaunch => "failed",
        SessionOutcome.CrashedLate => "failed",
        SessionOutcome.Orphaned => "orphaned",
        _ => "unknown",
    };

    /// <summary>
    /// Null while the session has not exited. The value is truncated to whole milliseconds.
    /// </summary>
    private static long? ComputeDurationMs(PersistedSession s) =>
        s.ExitedAt is { } exited ? (long)(exited - s.StartedAt).TotalMilliseconds : null;

    /// <summary>
    /// Null aggregates stay null on the wire, so clients can tell "no samples" from zero values.
    /// </summary>
    private static CliSessionAggregates? MapAggregates(SessionAggregateStats? stats)
    {
        if (stats is null)
            return null;

        return new CliSessionAggregates(
            SampleCount: stats.SampleCount,
            AvgCpuPercent: stats.AvgCpuPercent,
            PeakCpuPercent: stats.PeakCpuPercent,
            P95CpuPercent: stats.P95CpuPercent,
            AvgMemoryBytes: stats.AvgMemoryBytes,
            PeakMemoryBytes: stats.PeakMemoryBytes,
            PeakDiskReadBps: stats.PeakDiskReadBps,
            PeakDiskWriteBps: stats.PeakDiskWriteBps,
            TotalDiskReadBytes: stats.TotalDiskReadBytes,
            TotalDiskWriteBytes: stats.TotalDiskWriteBytes,
            PeakNetSentBps: stats.PeakNetSentBps,
            PeakNetReceivedBps: stats.PeakNetReceivedBps,
            TotalNetSentBytes: stats.TotalNetSentBytes,
            TotalNetReceivedBytes: stats.TotalNetReceivedBytes);
    }

    /// <summary>
    /// Run a user command inside a session of an existing project AND stream its output back.
    /// When the supplied command differs from the project's launch command, it is saved as the
    /// new launch command before the launch. The run is refused while the project already has
    /// an active session.
    /// </summary>
    private async Task HandleExecAsync(CliExecRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Command))
        {
            await writer.WriteAsync(new CliErrorEvent("exec command is required."), ct).ConfigureAwait(false);
            return;
        }

        // exec requires an existing project. `dallazo start <folder>` is the canonical way to
        // register one, so an unknown reference is an error rather than an implicit registration.
        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent(
                $"No project matches '{request.ProjectRef}'. Use `dallazo list` to see registered projects."
            ), ct).ConfigureAwait(false);
            return;
        }

        // Refuse while the project has an active session; the message distinguishes an
        // interactive shell (LaunchSource.CliShell) from any other run.
        var existingSession = _sessions.GetActiveSessionForProject(project.Id);
        if (existingSession is not null)
        {
            var msg = existingSession.Request.Source == LaunchSource.CliShell
                ? $"Project '{project.Name}' has an active interactive shell " +
                  $"(session {ShortenId(existingSession.Id)}). " +
                  $"Close the shell (exit / Ctrl+D) or run `dallazo stop {project.Name}` first."
                : $"Project '{project.Name}' is already running (session {ShortenId(existingSession.Id)}). " +
                  $"Stop it first with `dallazo stop {project.Name}`, then retry.";
            await writer.WriteAsync(new CliErrorEvent(msg), ct).ConfigureAwait(false);
            return;
        }

        // Persist a non-default command BEFORE launching so the session runs the user's
        // command. Done after the precondition checks so refused calls don't touch storage.
        var launchProject = project;
        // The command is compared verbatim, so a change of whitespace alone still triggers a save.
        if (request.Command != project.LaunchCommand)
        {
            try
            {
                launchProject = project with { LaunchCommand = request.Command };
                launchProject = await _projects.SaveAsync(launchProject, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "exec: persisting new command failed for {Project}", project.Name);
                // When the save fails, nothing is launched. The project keeps its old command.
                await writer.WriteAsync(new CliErrorEvent($"Failed to save launch command: {ex.Message}"), ct).ConfigureAwait(false);
                return;
            }
        }

        IProcessSession session;
        try
        {
            session = await _projects.RunAsync(launchProject, LaunchSource.Cli, plan: null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await writer.WriteAsync(new CliErrorEvent($"Launch failed: {ex.Message}"), ct).ConfigureAwait(false);
            return;
        }

        await writer.WriteAsync(new CliSessionStartedEvent(
            SessionId: session.Id.ToString(),
            ProjectId: launchProject.Id.ToString(),
            ProjectName: launchProject.Name,
            WasAutoRegistered: false), ct).ConfigureAwait(false);

        var forwarding = ForwardLogsAsync(session.ReadLogsAsync(ct), writer, ct);

        // Race session exit against client disconnect — same pattern as HandleStartAsync.
        // If the client disconnects (Ctrl-C, terminal-window close, broken pipe on the
        // response stream) BEFORE the session exits, we treat the disconnect as an intent
        // to stop the just-launched session. Otherwise the spawned command keeps running
        // headlessly, and the next `dallazo exec` then bounces off the "already running" check.
        //
        // The pre-flight check above ensures this request launched the session;
        // `session.State == Running` guards against early-exit races. If StopAsync itself
        // fails, the exception is logged and swallowed.
        //
        // `CliSessionExitedEvent` is only written when the session exits while the client
        // is still connected.
        try
        {
            await session.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The pre-flight refusal above guarantees this request owns the session, so only the
            // Running state needs checking.
            if (session.State == SessionState.Running)
            {
                try
                {
                    // This uses a fresh five-second token for the same reason as in
                    // HandleStartAsync: ct is already cancelled.
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await _sessions.StopAsync(session.Id, stopCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Stop-on-disconnect failed for exec session {SessionId}", session.Id);
                }
            }
            return;
        }

        await forwarding.ConfigureAwait(false);
        await writer.WriteAsync(new CliSessionExitedEvent(session.ExitCode), ct).ConfigureAwait(false);
    }

    /// <summary>Trim a session/project GUID to its 8-char prefix.</summary>
    private static string ShortenId(Guid id) => id.ToString("N")[..8];

    /// <summary>
    /// Open an interactive shell session scoped to a project. Spawns the project's configured
    /// shell inside the project's directory under a pseudoconsole, registers it as a session
    /// and pumps bytes bidirectionally between the CLI terminal and the pty.
    ///
    /// Lifecycle: runs until the shell process exits or the CLI client disconnects. On exit,
    /// <see cref="CliSessionExitedEvent"/> is written.
    /// </summary>
    private async Task HandleShellAsync(CliShellRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        // The connection must have been wired with an incoming-messages channel before this
        // handler runs; a missing channel is a routing bug.
        if (writer.IncomingMessages is not { } incoming)
        {
            await writer.WriteAsync(new CliErrorEvent(
                "shell session was not wired for bidirectional messaging — IpcServer routing bug."), ct).ConfigureAwait(false);
            return;
        }

        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent(
                $"No project matches '{request.ProjectRef}'. Use `dallazo list` to see registered projects."
            ), ct).ConfigureAwait(false);
            return;
        }

        // A project running an interactive shell is exclusive — the shell IS the session,
        // not a wrapper around something else. Refuse if anything is already up for it.
        var existing = _sessions.GetActiveSessionForProject(project.Id);
        if (existing is not null)
        {
            var msg = existing.Request.Source == LaunchSource.CliShell
                ? $"Project '{project.Name}' already has an interactive shell open " +
                  $"(session {ShortenId(existing.Id)}). " +
                  $"Exit that shell before opening a new one."
                : $"Project '{project.Name}' is already running (session {ShortenId(existing.Id)}). " +
                  $"Stop it first with `dallazo stop {project.Name}`, then retry.";
            await writer.WriteAsync(new CliErrorEvent(msg), ct).ConfigureAwait(false);
            return;
        }

        // Resolve the shell BEFORE allocating the pty so an unavailable shell produces a
        // precise error (rather than failing inside the OS-specific spawn).
        ShellInfo shellInfo;
        try
        {
            // Only ShellNotAvailableException becomes a client error here. Other exceptions from
            // the resolver propagate out of the handler.
            shellInfo = _shells.Resolve(project.Shell);
        }
        catch (ShellNotAvailableException ex)
        {
            await writer.WriteAsync(
                new CliErrorEvent($"Shell '{ex.Kind}' is not available on this machine: {ex.Message}"),
                ct).ConfigureAwait(false);
            return;
        }

        // Non-positive sizes from the client fall back to 120 columns by 30 rows.
        var cols = request.Cols > 0 ? request.Cols : (short)120;
        var rows = request.Rows > 0 ? request.Rows : (short)30;

        // Spawn pty + child shell.
        ITerminalSession terminal;
        try
        {
            terminal = await _terminalFactory.CreateAsync(
                shellInfo.Executable, shellInfo.DefaultArguments, cols, rows,
                workingDirectory: project.Directory, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await writer.WriteAsync(new CliErrorEvent($"Failed to open pty for '{shellInfo.Executable}': {ex.Message}"), ct).ConfigureAwait(false);
            return;
        }

        // Register a synthetic LaunchRequest with the CliShell source so the
        // session is recognisable as an interactive shell by the exclusivity checks in
        // `dallazo start` / `dallazo exec` during the shell's lifetime.
        var launchRequest = new LaunchRequest(
            Executable: shellInfo.Executable,
            Arguments: shellInfo.DefaultArguments ?? Array.Empty<string>(),
            WorkingDirectory: project.Directory,
            EnvironmentOverrides: null,
            Throttling: null,
            AppContainerRequired: false,
            AllowInternet: true,
            Source: LaunchSource.CliShell,
            null);

        var adapter = new TerminalProcessSessionAdapter(terminal, launchRequest);

        try
        {
            try
            {
                // Attach and register both happen before the started event. Once the client sees
                // the session id, the exclusivity checks in start and exec already see the shell.
                await _terminalRegistrar.AttachAsync(adapter.Id, adapter.RootPid, ct).ConfigureAwait(false);
                await _sessions.RegisterAsync(adapter, projectId: project.Id, ct).ConfigureAwait(false);

                await writer.WriteAsync(new CliShellStartedEvent(
                    SessionId: adapter.Id.ToString(),
                    ProjectId: project.Id.ToString(),
                    ProjectName: project.Name,
                    ShellExecutable: shellInfo.Executable), ct).ConfigureAwait(false);

                // Run three concurrent loops:
                //   1) pty Output → CliShellOutputEvent frames (pty → client)
                //   2) incoming-requests channel → forward into the pty (client → pty,
                //      ShellInput bytes + Resize sideband)
                //   3) shell exit
                //
                // First to finish wins; we cancel the other loops via a linked CTS so
                // cleanup is predictable.
                using var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var pumpToken = pumpCts.Token;

                var outputPump = PumpPtyOutputToClientAsync(terminal, writer, pumpToken);
                var inputPump = PumpClientToPtyAsync(terminal, incoming, pumpToken);
                var exitWatch = adapter.WaitForExitAsync(pumpToken);

                // Whichever finishes first decides teardown: output closing, input channel
                // completing, or the shell exiting. exitWatch is not awaited afterwards, since
                // cancellation or exit settles it.
                var first = await Task.WhenAny(outputPump, inputPump, exitWatch).ConfigureAwait(false);
                // A shell that exits first can leave output unread in the pty: the output pump
                // drains it (it ends at the pty's end) before the loops are cancelled.
                if (first == exitWatch)
                {
                    try { await outputPump.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
                    catch { /* still open or failed: cancelled below */ }
                }

                // Best-effort: cancel siblings and let them unwind.
                try { pumpCts.Cancel(); } catch { /* shutting down */ }
                try
                {
                    // Only the two pumps are awaited. Two seconds caps the wait if a pump ignores
                    // cancellation, and any exception from them is discarded.
                    await Task.WhenAll(outputPump, inputPump).WaitAsync(TimeSpan.FromSeconds(2))
                        .ConfigureAwait(false);
                }
                catch { /* tightly time-boxed; drop on the floor */ }

                // The output pump usually ends first (EIO once the shell exits), before the
                // adapter's exit poll has the code; give that poll a moment.
                try { await adapter.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
                catch (TimeoutException) { /* still running: the client left */ }

                // Tell the client the shell is gone.
                await writer.WriteAsync(new CliSessionExitedEvent(
                    ExitCode: adapter.ExitCode ?? 0), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Client disconnected; the finally below tears down.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Shell session for {Project} failed", project.Name);
                // The error write can itself fail once the client has disconnected. That failure
                // is swallowed so the finally still runs.
                try
                {
                    await writer.WriteAsync(new CliErrorEvent($"Shell session failed: {ex.Message}"), ct).ConfigureAwait(false);
                }
                catch
                {
                    /* client gone */
                }
            }
        }
        finally
        {
            // Disposal runs on every path after the adapter exists, including failed registration
            // and client disconnect. A throwing dispose must not mask the original outcome.
            try { await adapter.DisposeAsync().ConfigureAwait(false); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Pump pty output → client frames. Tight loop until the pty closes or cancellation
    /// fires. Buffer reused across reads to avoid per-byte allocation.
    /// </summary>
    private static async Task PumpPtyOutputToClientAsync(
        ITerminalSession terminal,
        CliResponseWriter writer,
        CancellationToken ct)
    {
        // 4096 bytes per read. Larger bursts arrive as several ShellOutput frames, each sized to
        // what one read returned.
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int n;
                try
                {
                    // IO and disposal errors are treated as the pty closing. Both end the pump
                    // quietly instead of faulting the WhenAny race.
                    n = await terminal.Output.ReadAsync(buffer, ct).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                // A zero-byte read means the pty output stream has ended. Ending this pump lets
                // WhenAny in the shell handler complete.
                if (n <= 0) return;

                // Copy out because the read buffer is reused on the next iteration. The event must
                // not alias bytes that the following read will overwrite.
                var payload = new byte[n];
                Buffer.BlockCopy(buffer, 0, payload, 0, n);

                // Frame the bytes back as a ShellOutput event; to the client this looks like
                // any other streaming event (LogEvent, SessionExitedEvent).
                await writer.WriteAsync(new CliShellOutputEvent(payload), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            /* drop on shutdown */
        }
    }

    /// <summary>
    /// Pump client → pty by reading from the per-connection incoming-requests channel.
    /// ShellInput bytes are written into the pty, ShellResize messages resize it; any other
    /// message type is ignored.
    /// </summary>
    private async Task PumpClientToPtyAsync(
        ITerminalSession terminal,
        ChannelReader<CliRequest> incoming,
        CancellationToken ct)
    {
        try
        {
            // WaitToReadAsync returns false once the channel is completed. The pump then ends,
            // which also ends the shell race.
            while (await incoming.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (incoming.TryRead(out var msg))
                {
                    switch (msg)
                    {
                        case CliShellInputMessage input:
                        {
                            var data = input.Data;
                            // Empty or null input is skipped. This continue targets the inner
                            // TryRead loop, moving to the next queued message.
                            if (data is null || data.Length == 0)
                                continue;

                            try
                            {
                                await terminal.WriteAsync(data.AsMemory(), ct).ConfigureAwait(false);
                            }
                            catch (IOException)
                            {
                                // PTY inbound is closed — child has exited. Cleanest exit.
                                return;
                            }
                            break;
                        }

                        case CliShellResizeMessage resize:
                        {
                            try
                            {
                                await terminal.ResizeAsync(resize.Cols, resize.Rows, ct).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "Pty resize ioctl failed");
                            }
                            break;
                        }

                        // Any other request type that arrives during a shell is dropped without a
                        // reply.
                        default:
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            /* drop */
        }
    }

    /// <summary>
    /// Compare two sessions side-by-side. Both must be retrievable by full Guid or by 8+ char
    /// prefix (matching <see cref="ResolveSessionRefAsync"/>'s rule). Both must belong to the
    /// same project — cross-project diffs are nonsensical at the comparison layer (different
    /// ports / different workloads / different "normal" baselines).
    /// </summary>
    private async Task HandleDiffAsync(CliDiffRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        // A and B are resolved in order, so when both refs are bad only A's error is reported.
        var sessionA = await ResolveSessionRefAsync(request.SessionRefA, ct).ConfigureAwait(false);
        if (sessionA is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No session matches '{request.SessionRefA}'."), ct).ConfigureAwait(false);
            return;
        }
        var sessionB = await ResolveSessionRefAsync(request.SessionRefB, ct).ConfigureAwait(false);
        if (sessionB is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No session matches '{request.SessionRefB}'."), ct).ConfigureAwait(false);
            return;
        }

        // Sessions without a project id are refused even if both are null. A null equals a null,
        // so this explicit null test is what rejects that pair.
        if (sessionA.ProjectId is null || sessionB.ProjectId is null || sessionA.ProjectId != sessionB.ProjectId)
        {
            await writer.WriteAsync(new CliErrorEvent(
                $"Cannot diff sessions from different projects " +
                $"(A belongs to project {sessionA.ProjectId?.ToString() ?? "(none)"}, " +
                $"B belongs to project {sessionB.ProjectId?.ToString() ?? "(none)"}). " +
                $"Use `dallazo history <project>` to find two sessions from the same project."), ct).ConfigureAwait(false);
            return;
        }

        // When the feature gate caps the visible session window, both sessions must lie
        // within the project's most recent N sessions. Pull the window once and require
        // both ids to live inside it.
        if (_featureGate.UiSessionDisplayCap is { } freeWindowSize)
        {
            IReadOnlyList<PersistedSession> recent;
            try
            {
                // ProjectId is non-null here because the same-project check above returns whenever
                // either id is null.
                recent = await _sessionStore.LoadForProjectAsync(sessionA.ProjectId!.Value, freeWindowSize, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Free-tier window lookup failed for diff({ProjectId})", sessionA.ProjectId);
                await writer.WriteAsync(new CliErrorEvent($"Failed to verify session visibility: {ex.Message}"), ct).ConfigureAwait(false);
                return;
            }

            var inWindow = new HashSet<Guid>(recent.Count);
            foreach (var r in recent) inWindow.Add(r.Id);

            var aInWindow = inWindow.Contains(sessionA.Id);
            var bInWindow = inWindow.Contains(sessionB.Id);
            if (!aInWindow || !bInWindow)
            {
                // The tuple holds "is outside the window" flags. The (false, false) arm cannot be
                // reached because the enclosing if requires at least one flag to be true.
                var outsideWindowSubject = (!aInWindow, !bInWindow) switch
                {
                    (true, true) => "both sessions are",
                    (true, false) => "session A is",
                    (false, true) => "session B is",
                    _ => "(unreachable)",
                };
                await writer.WriteAsync(new CliErrorEvent(
                    $"Free tier can only diff sessions within the last {freeWindowSize} runs " +
                    $"of a project, but {outsideWindowSubject} older. Upgrade to Pro to compare across " +
                    $"the full retention window."), ct).ConfigureAwait(false);
                return;
            }
        }

        foreach (var metric in EnumerateDiffMetrics(sessionA, sessionB))
        {
            // Metrics stream one frame each, in the fixed order of EnumerateDiffMetrics.
            // Cancellation is checked between frames.
            ct.ThrowIfCancellationRequested();
            await writer.WriteAsync(metric, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Build the metric rows for a two-session diff. <c>Missing</c> when one or both sides
    /// don't have aggregates or duration (still-running session, no samples captured).
    /// </summary>
    private static IEnumerable<CliDiffMetricEvent> EnumerateDiffMetrics(PersistedSession a, PersistedSession b)
    {
        var aa = a.Aggregates;
        var ba = b.Aggregates;

        // Diff durations keep fractional milliseconds as doubles, unlike the truncated long used
        // for history and status.
        double? aDur = a.ExitedAt is { } ae ? (ae - a.StartedAt).TotalMilliseconds : null;
        double? bDur = b.ExitedAt is { } be ? (be - b.StartedAt).TotalMilliseconds : null;

        // Every metric is always emitted, even when missing, so clients get the same 15 rows for
        // any pair.
        yield return BuildMetric("duration_ms", "milliseconds", aDur, bDur);
        yield return BuildMetric("avg_cpu_percent", "percent", aa?.AvgCpuPercent, ba?.AvgCpuPercent);
        yield return BuildMetric("peak_cpu_percent", "percent", aa?.PeakCpuPercent, ba?.PeakCpuPercent);
        yield return BuildMetric("p95_cpu_percent", "percent", aa?.P95CpuPercent, ba?.P95CpuPercent);
        yield return BuildMetric("avg_memory_bytes", "bytes", aa?.AvgMemoryBytes, ba?.AvgMemoryBytes);
        yield return BuildMetric("peak_memory_bytes", "bytes", aa?.PeakMemoryBytes, ba?.PeakMemoryBytes);
        yield return BuildMetric("peak_disk_read_bps", "bytes_per_second", aa?.PeakDiskReadBps, ba?.PeakDiskReadBps);
        yield return BuildMetric("peak_disk_write_bps", "bytes_per_second", aa?.PeakDiskWriteBps, ba?.PeakDiskWriteBps);
        yield return BuildMetric("total_disk_read_bytes", "bytes", aa?.TotalDiskReadBytes, ba?.TotalDiskReadBytes);
        yield return BuildMetric("total_disk_write_bytes", "bytes", aa?.TotalDiskWriteBytes, ba?.TotalDiskWriteBytes);
        yield return BuildMetric("peak_net_sent_bps", "bytes_per_second", aa?.PeakNetSentBps, ba?.PeakNetSentBps);
        yield return BuildMetric("peak_net_received_bps", "bytes_per_second", aa?.PeakNetReceivedBps, ba?.PeakNetReceivedBps);
        yield return BuildMetric("total_net_sent_bytes", "bytes", aa?.TotalNetSentBytes, ba?.TotalNetSentBytes);
        yield return BuildMetric("total_net_received_bytes", "bytes", aa?.TotalNetReceivedBytes, ba?.TotalNetReceivedBytes);
        yield return BuildMetric("sample_count", "count", aa?.SampleCount, ba?.SampleCount);
    }

    private static CliDiffMetricEvent BuildMetric(string name, string unit, double? a, double? b)
    {
        // Both sides null yields "missing" with no values at all. Only one side null still echoes
        // the known side, so the client can show which run lacks data. Delta and percent are
        // computed only when both values exist.
        if (a is null && b is null)
            return new CliDiffMetricEvent(name, unit, null, null, null, null, "missing");
        if (a is null || b is null)
            return new CliDiffMetricEvent(name, unit, a, b, null, null, "missing");

        var delta = b.Value - a.Value;
        // Percent change is relative to the magnitude of A, so the sign always follows the delta.
        // For example, A=200 and B=150 gives delta -50 and -25%, and A=-4 and B=-2 gives delta 2
        // and +50%. When A is zero the percent is null rather than infinite, while the absolute
        // delta is still reported.
        var deltaPercent = a.Value == 0 ? (double?)null : (delta / Math.Abs(a.Value)) * 100.0;
        // Exact equality gives "unchanged". Doubles that differ only by rounding noise still count
        // as "up" or "down".
        var sign = delta > 0 ? "up" : delta < 0 ? "down" : "unchanged";
        return new CliDiffMetricEvent(name, unit, a, b, delta, deltaPercent, sign);
    }

    /// <summary>
    /// Composite verdict for a session vs a configurable set of checks. Each requested check
    /// emits exactly one <see cref="CliVerifyCheckResult"/>; the overall result is <c>fail</c>
    /// if any check failed, otherwise <c>inconclusive</c> if any check was inconclusive,
    /// otherwise <c>pass</c>.
    /// <para>
    /// - <c>exit_code</c>: pass if session exited with code 0; fail otherwise; inconclusive while the session is still running.
    /// - <c>no_anomalies</c>: pass when no anomaly is at Warning (or higher). Applied to whichever session is named (latest by default).
    /// - <c>regression</c>: applies only to the project's most recent session. Calls into <see cref="IProjectBaselineService"/> for the project's health verdict.
    /// - <c>--max-memory / --max-cpu / --max-duration</c>: simple limit comparisons against the session's aggregates.
    /// </para>
    /// </summary>
    private async Task HandleVerifyAsync(CliVerifyRequest request, CliResponseWriter writer, CancellationToken ct)
    {
        var project = await ResolveProjectRefAsync(request.ProjectRef, ct).ConfigureAwait(false);
        if (project is null)
        {
            await writer.WriteAsync(new CliErrorEvent($"No project matches '{request.ProjectRef}'."), ct).ConfigureAwait(false);
            return;
        }

        // Resolve target session: either by explicit ref, or by latest-session-for-project.
        PersistedSession? session;
        if (!string.IsNullOrWhiteSpace(request.SessionRef))
        {
            session = await ResolveSessionRefAsync(request.SessionRef!, ct).ConfigureAwait(false);
            if (session is null)
            {
                await writer.WriteAsync(new CliErrorEvent($"No session matches '{request.SessionRef}'."), ct).ConfigureAwait(false);
                return;
            }
            // A session with a null ProjectId never equals the project id, so unowned sessions are
            // rejected here too.
            if (session.ProjectId != project.Id)
            {
                await writer.WriteAsync(new CliErrorEvent(
                    $"Session '{request.SessionRef}' belongs to a different project."), ct).ConfigureAwait(false);
                return;
            }
        }
        else
        {
            try
            {
                // limit 1 returns the newest session. An empty project is reported as an error,
                // not as a pass.
                var rows = await _sessionStore.LoadForProjectAsync(project.Id, limit: 1, ct).ConfigureAwait(false);
                session = rows.Count > 0 ? rows[0] : null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "LoadForProjectAsync failed for verify({ProjectId})", project.Id);
                await writer.WriteAsync(new CliErrorEvent($"Failed to load latest session: {ex.Message}"), ct).ConfigureAwait(false);
                return;
            }
            if (session is null)
            {
                await writer.WriteAsync(new CliErrorEvent($"Project '{project.Name}' has no sessions to verify."), ct).ConfigureAwait(false);
                return;
            }
        }

        // Run each requested check. The user gets one CliVerifyCheckResult per check — even
        // when the result is `inconclusive`, so CI scripts can see the full evaluation matrix.
        var checks = new List<CliVerifyCheckResult>();

        // Results are added in a fixed order regardless of argument order on the command line, so
        // the output matrix is stable for CI diffing.
        if (request.CheckExitCode)
            checks.Add(RunExitCodeCheck(session));

        if (request.CheckNoAnomalies)
            checks.Add(await RunNoAnomaliesCheckAsync(session, ct).ConfigureAwait(false));

        if (request.CheckRegression)
            checks.Add(await RunRegressionCheckAsync(project.Id, session, ct).ConfigureAwait(false));

        if (request.MaxMemoryBytes is { } maxMem)
            checks.Add(RunMaxMemoryCheck(session, maxMem));

        if (request.MaxCpuPercent is { } maxCpu)
            checks.Add(RunMaxCpuCheck(session, maxCpu));

        if (request.MaxDurationMs is { } maxDur)
            checks.Add(RunMaxDurationCheck(session, maxDur));

        // Checks run before this test. An empty request is still detected, because only the
        // selected flags add entries.
        if (checks.Count == 0)
        {
            await writer.WriteAsync(new CliErrorEvent(
                "No checks specified. Pass at least one of --check exit-code | no-anomalies | regression or --max-memory / --max-cpu / --max-duration."), ct).ConfigureAwait(false);
            return;
        }

        // Overall verdict stays at `pass` unless any check explicitly failed. An inconclusive
        // check shifts the overall result to `inconclusive`; a failed check wins outright.
        var overall = "pass";
        // A fail ends the scan at once, because nothing can outrank it. An inconclusive result is
        // only provisional: a later fail still overrides it. Examples: pass, inconclusive, fail
        // gives fail. Pass, inconclusive gives inconclusive.
        foreach (var c in checks)
        {
            // Status strings are compared case-sensitively, so check builders must emit exactly
            // "fail" and "inconclusive".
            if (c.Status == "fail") { overall = "fail"; break; }
            if (c.Status == "inconclusive") overall = "inconclusive";
        }

        await writer.WriteAsync(new CliVerifyEvent(
            ProjectId: project.Id.ToString(),
            ProjectName: project.Name,
            SessionId: session.Id.ToString(),
            Verdict: overall,
            Checks: checks.ToArray()), ct).ConfigureAwait(false);
    }

    private static CliVerifyCheckResult RunExitCodeCheck(PersistedSession session)
    {
        // Exit state is read from ExitedAt, not from ExitCode, so a running session is
        // inconclusive rather than failed.
        if (session.ExitedAt is null)
        {
            return new CliVerifyCheckResult(
                Name: "exit_code", Status: "inconclusive",
                Detail: "Session is still running; exit code not yet available.");
        }
        // A session that has exited but has a null exit code is not treated as 0. It falls through
        // to fail, and the message reports "(unknown)".
        if (session.ExitCode == 0)
        {
            return new CliVerifyCheckResult(
                Name: "exit_code", Status: "pass",
                Detail: "Session exited cleanly (code 0).",
                Observed: 0);
        }
        return new CliVerifyCheckResult(
            Name: "exit_code", Status: "fail",
            Detail: $"Session exited with code {session.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "(unknown)"}.",
            Observed: session.ExitCode, Limit: 0);
    }

    private async Task<CliVerifyCheckResult> RunNoAnomaliesCheckAsync(PersistedSession session, CancellationToken ct)
    {
        IReadOnlyList<Anomaly> events;
        try
        {
            events = await _anomalyStore.LoadForSessionAsync(session.Id, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Anomaly store read failed for verify({SessionId})", session.Id);
            return new CliVerifyCheckResult(
                Name: "no_anomalies", Status: "inconclusive",
                Detail: $"Failed to read anomalies: {ex.Message}");
        }

        var elevated = 0;
        foreach (var e in events)
        {
            // The comparison is on the underlying integer values. Every severity declared at or
            // above Warning counts, so reordering the enum members changes this check.
            if (e.Severity >= AnomalySeverity.Warning) elevated++;
        }

        if (elevated == 0)
        {
            return new CliVerifyCheckResult(
                Name: "no_anomalies", Status: "pass",
                Detail: "No Warning or Critical anomalies detected.",
                Observed: 0, Limit: 0);
        }
        return new CliVerifyCheckResult(
            Name: "no_anomalies", Status: "fail",
            Detail: $"Session had {elevated} Warning+ anomal{(elevated == 1 ? "y" : "ies")}.",
            Observed: elevated, Limit: 0);
    }

    private async Task<CliVerifyCheckResult> RunRegressionCheckAsync(Guid projectId, PersistedSession session, CancellationToken ct)
    {
        // Regression check is meaningful only for the project's most recent session — anything
        // older is "what regression looked like at the time", which isn't actionable here.
        try
        {
            var rows = await _sessionStore.LoadForProjectAsync(projectId, limit: 1, ct).ConfigureAwait(false);
            // An empty store result does not stop the check. It continues to the baseline, which
            // then decides whether enough history exists.
            if (rows.Count > 0 && rows[0].Id != session.Id)
            {
                return new CliVerifyCheckResult(
                    Name: "regression", Status: "inconclusive",
                    Detail: $"Regression check only applies to the latest session for the project; " +
                             $"target is an older session ({session.Id:N}).");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Latest-session lookup failed for regression check ({ProjectId})", projectId);
            return new CliVerifyCheckResult(
                Name: "regression", Status: "inconclusive",
                Detail: $"Latest-session lookup failed: {ex.Message}");
        }

        ProjectBaselineSummary? summary;
        try
        {
            // The project-level verdict comes from the baseline service, not from this session's
            // own numbers. That is why the latest-session guard above matters.
            summary = await _baseline.GetSummaryAsync(projectId, 10, false, false, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Baseline service failed for verify({ProjectId})", projectId);
            return new CliVerifyCheckResult(
                Name: "regression", Status: "inconclusive",
                Detail: $"Baseline service failed: {ex.Message}");
        }

        // A null summary and a summary without Health both map to inconclusive, never to pass.
        if (summary?.Health is null)
        {
            return new CliVerifyCheckResult(
                Name: "regression", Status: "inconclusive",
                Detail: "Not enough history to score regression (need at least 2 sessions with aggregates).");
        }

        var status = summary.Health.Status;
        switch (status)
        {
            case ProjectHealthStatus.Regression:
                return new CliVerifyCheckResult(
                    Name: "regression", Status: "fail",
                    Detail: $"Project health is REGRESSION ({summary.Health.Confidence} confidence).",
                    Observed: (int)status);
            case ProjectHealthStatus.Unavailable:
                return new CliVerifyCheckResult(
                    Name: "regression", Status: "inconclusive",
                    Detail: "Target session has no usable aggregate data for comparison.");
            // Every health status other than Regression and Unavailable counts as pass. That
            // includes any status added to the enum later.
            default:
                return new CliVerifyCheckResult(
                    Name: "regression", Status: "pass",
                    Detail: $"Project health is {status} ({summary.Health.Confidence} confidence).",
                    Observed: (int)status);
        }
    }

    private static CliVerifyCheckResult RunMaxMemoryCheck(PersistedSession session, long limit)
    {
        var actual = session.Aggregates?.PeakMemoryBytes;
        if (actual is null)
        {
            return new CliVerifyCheckResult(
                Name: "max_memory_bytes", Status: "inconclusive",
                Detail: "Session has no memory aggregate (no samples were captured).",
                Limit: limit);
        }

        // The limit is inclusive: a peak exactly equal to the limit passes. The same holds for the
        // CPU and duration checks.
        if (actual <= limit)
        {
            return new CliVerifyCheckResult(
                Name: "max_memory_bytes", Status: "pass",
                Detail: $"Peak memory {actual:N0} B within limit {limit:N0} B.",
                Observed: actual.Value, Limit: limit);
        }
        return new CliVerifyCheckResult(
            Name: "max_memory_bytes", Status: "fail",
            Detail: $"Peak memory {actual:N0} B exceeds limit {limit:N0} B.",
            Observed: actual.Value, Limit: limit);
    }

    private static CliVerifyCheckResult RunMaxCpuCheck(PersistedSession session, double limitPercent)
    {
        var actual = session.Aggregates?.PeakCpuPercent;
        if (actual is null)
        {
            return new CliVerifyCheckResult(
                Name: "max_cpu_percent", Status: "inconclusive",
                Detail: "Session has no CPU aggregate (no samples were captured).",
                Limit: limitPercent);
        }

        if (actual <= limitPercent)
        {
            return new CliVerifyCheckResult(
                Name: "max_cpu_percent", Status: "pass",
                Detail: $"Peak CPU {actual:F1} % within limit {limitPercent:F1} %.",
                Observed: actual.Value, Limit: limitPercent);
        }
        return new CliVerifyCheckResult(
            Name: "max_cpu_percent", Status: "fail",
            Detail: $"Peak CPU {actual:F1} % exceeds limit {limitPercent:F1} %.",
            Observed: actual.Value, Limit: limitPercent);
    }

    private static CliVerifyCheckResult RunMaxDurationCheck(PersistedSession session, long limitMs)
    {
        if (session.ExitedAt is null)
        {
            return new CliVerifyCheckResult(
                Name: "max_duration_ms", Status: "inconclusive",
                Detail: "Session is still running; duration not yet final.",
                Limit: limitMs);
        }

        // The cast truncates toward zero, so 1999.9 ms is compared as 1999.
        var actual = (long)(session.ExitedAt.Value - session.StartedAt).TotalMilliseconds;
        if (actual <= limitMs)
        {
            return new CliVerifyCheckResult(
                Name: "max_duration_ms", Status: "pass",
                Detail: $"Duration {actual:N0} ms within limit {limitMs:N0} ms.",
                Observed: actual, Limit: limitMs);
        }
        return new CliVerifyCheckResult(
            Name: "max_duration_ms", Status: "fail",
            Detail: $"Duration {actual:N0} ms exceeds limit {limitMs:N0} ms.",
            Observed: actual, Limit: limitMs);
    }

    /// <summary>
    /// Resolve a persisted-session reference (full Guid string OR ≥8-char prefix, case-insensitive)
    /// against the historical session store. A prefix must match exactly one session, so a user
    /// can paste a shortened id into <c>dallazo diff A B</c> without a separate grammar.
    /// </summary>
    private async Task<PersistedSession?> ResolveSessionRefAsync(string? sessionRef, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionRef))
            return null;

        var trimmed = sessionRef.Trim();
        // A string that parses as a Guid never falls back to prefix matching. If no session has
        // that id, the result is null.
        if (Guid.TryParse(trimmed, out var fullId))
        {
            try
            {
                // Full-id lookup loads the whole store and scans it. A store failure is logged and
                // reported as "not found".
                var all = await _sessionStore.LoadAllAsync(ct).ConfigureAwait(false);
                return all.FirstOrDefault(s => s.Id == fullId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Session full-id lookup failed for {Ref}", sessionRef);
                return null;
            }
        }

        // Anything under 8 characters that is not a full Guid is refused outright. This keeps
        // short inputs like "a" from matching large parts of the store.
        if (trimmed.Length < 8)
            return null;

        IReadOnlyList<PersistedSession> allSessions;
        try
        {
            allSessions = await _sessionStore.LoadAllAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Session prefix lookup failed for {Ref}", sessionRef);
            return null;
        }

        // The prefix is tested against the hyphenated "D" form of the Guid. A reference copied
        // from that form, hyphens included, therefore matches. The 8-char form from ShortenId has
        // no hyphens, but its first 8 characters coincide with the first hyphen-free group, so it
        // also matches. Two or more matches return null, as do zero.
        var prefixMatches = allSessions.Where(s => s.Id.ToString().StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
        return prefixMatches.Count == 1 ? prefixMatches[0] : null;
    }

    /// <summary>
    /// Resolve a user-supplied project reference — full Guid, exact name, unique id prefix
    /// (case-insensitive), or a unique case-insensitive name, in that order. Ambiguous
    /// prefixes do not resolve on their own.
    /// </summary>
    private async Task<Project?> ResolveProjectRefAsync(string? projectRef, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(projectRef))
            return null;

        var trimmed = projectRef.Trim();
        var all = await _projects.ListAsync(ct).ConfigureAwait(false);

        // A reference that parses as a full Guid is resolved only by id. If no project has that id
        // the result is null, even if some project's name equals the same text.
        if (Guid.TryParse(trimmed, out var fullId))
            return all.FirstOrDefault(p => p.Id == fullId);

        // Exact name match wins over prefix matching. For an all-hex project name without
        // hyphens, the OrdinalIgnoreCase prefix-id test would otherwise hijack the name
        // lookup. Trying the unambiguous exact-name branch first keeps names deterministic.
        var exactName = all.FirstOrDefault(p => string.Equals(p.Name, trimmed, StringComparison.Ordinal));
        if (exactName is not null)
            return exactName;

        // Prefix match resolves only when exactly one project's id starts with the reference.
        var prefixMatches = all
            .Where(p => p.Id.ToString().StartsWith(trimmed, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An ambiguous id prefix falls through to the case-insensitive name pass instead of
        // failing immediately.
        if (prefixMatches.Count == 1)
            return prefixMatches[0];

        // Case-insensitive name fallback — last so a project legitimately named "MY_DEV_SERVER"
        // still resolves to the same project even if the user lowercases it for a sentence.
        var ciName = all.Where(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ciName.Count == 1)
            return ciName[0];

        return null;
    }
}
