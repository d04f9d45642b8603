using System.Collections.Concurrent;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Containers;

public sealed class ComposeAttachService : IDisposable
{
    /// <summary>
    /// Docker Compose label keys.
    /// </summary>
    private const string ComposeServiceLabel = "com.docker.compose.service";
    private const string ComposeProjectLabel = "com.docker.compose.project";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(2);

    private readonly SessionManager _sessions;
    private readonly IProjectStore _projects;
    private readonly IDockerClient _docker;
    private readonly DispatchingResourceSampler _dispatcher;
    private readonly ILogger<ComposeAttachService> _logger;
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _activePolls = new();

    public ComposeAttachService(
        SessionManager sessions,
        IProjectStore projects,
        IDockerClient docker,
        DispatchingResourceSampler dispatcher,
        ILogger<ComposeAttachService> logger)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _docker = docker ?? throw new ArgumentNullException(nameof(docker));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _sessions.SessionStarted += OnSessionStarted;
        _sessions.SessionExited += OnSessionExited;
    }

    private void OnSessionStarted(object? sender, IProcessSession session)
    {
        // Quick check: only compose-linked projects are candidates.
        var projectId = _sessions.GetProjectId(session.Id);
        if (projectId is null)
        {
            return;
        }

        Project? project;
        try
        {
            // This handler runs synchronously from the session event, so the store lookup blocks
            // the raising thread until it completes.
            project = _projects.GetAsync(projectId.Value).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Project store unreachable — can't determine whether to poll for compose
            // containers. Falling through to the non-container code path is a reasonable
            // degradation: the session will still run; container attribution will be missing.
            _logger.LogDebug(ex, "ComposeAttachService: project lookup for {ProjectId} failed; skipping compose-attach", projectId);
            return;
        }

        if (project is null)
        {
            return;
        }

        var linkedService = project.LinkedComposeService;
        if (string.IsNullOrWhiteSpace(linkedService))
        {
            return;
        }

        // Defensive: only poll for compose containers when the launch command actually
        // looks like docker-compose. A user could (pathologically) populate
        // LinkedComposeService on a Wordpress project.
        if (!Inspection.ComposeFileInspector.IsDockerComposeCommand(project.LaunchCommand))
        {
            return;
        }

        // Derive the Compose project name from the launch directory. Compose uses the directory
        // basename as the default project name (sanitised to lowercase letters + digits + "-_").
        // The user could override via `-p NAME` or `COMPOSE_PROJECT_NAME=NAME`, but that path
        // would have embedded the override in LaunchCommand and we'd ideally parse it. Keep
        // simple — directory-name default covers the common case.
        var projectName = DeriveComposeProjectName(project);

        // The token cancels itself after PollTimeout, which is what ends the loop when no
        // container ever appears.
        var cts = new CancellationTokenSource(PollTimeout);
        // A session already being polled keeps its existing poll; the new token is cancelled and
        // thrown away.
        if (!_activePolls.TryAdd(session.Id, cts))
        {
            try { cts.Cancel(); cts.Dispose(); }
            catch { /* dispose race */ }
            return;
        }

        // Polling runs off the event thread, so session start is not held up by Docker calls.
        _ = Task.Run(() => PollUntilFoundAsync(session.Id, linkedService.Trim(), projectName, cts.Token));
    }

    /// <summary>
    /// Exits on the first match, on cancellation (session exit, dispose or the two-minute timeout)
    /// or after a timeout warning. Ordinary Docker errors are logged and retried.
    /// </summary>
    private async Task PollUntilFoundAsync(Guid sessionId, string serviceName, string? expectedProjectName, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var summaries = await _docker.ListContainersAsync(allContainers: false, ct).ConfigureAwait(false);
                    var match = FindMatchingContainer(summaries, serviceName, expectedProjectName);
                    if (match is not null)
                    {
                        // Only containers still running are listed, so a stopped container from an
                        // earlier run is never linked.
                        _dispatcher.LinkContainer(sessionId, match.Id);
                        _logger.LogInformation(
                            "ComposeAttachService: linked session {Session} to container {Container} (service={Service})",
                            sessionId, match.Id, serviceName);
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ComposeAttachService: poll iteration failed for session {Session}; retrying", sessionId);
                }

                try
                {
                    await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }

            _logger.LogWarning(
                "ComposeAttachService: timed out waiting for service '{Service}' container for session {Session}",
                serviceName, sessionId);
        }
        finally
        {
            // The finally always removes and disposes this session's token, whichever way the loop
            // ended; if the exit handler already removed it, nothing is done here.
            if (_activePolls.TryRemove(sessionId, out var registeredCts))
            {
                try { registeredCts.Dispose(); } catch { /* best-effort */ }
            }
        }
    }

    /// <summary>
    /// Picks the container whose <c>com.docker.compose.service</c> label matches and prefers
    /// the one whose <c>com.docker.compose.project</c> matches the expected project name when
    /// known. If multiple candidates exist (e.g. two compose projects both labelled
    /// <c>service=nginx</c>), the name-matched one wins. When project name isn't determinable
    /// from the launch command, falls back to the first service match.
    /// </summary>
    internal static DockerContainerSummary? FindMatchingContainer(
        IReadOnlyList<DockerContainerSummary> containers,
        string serviceName,
        string? expectedProjectName)
    {
        DockerContainerSummary? serviceMatch = null;
        foreach (var c in containers)
        {
            if (c.Labels is null || !c.Labels.TryGetValue(ComposeServiceLabel, out var svc) || !string.Equals(svc, serviceName, StringComparison.Ordinal))
            {
                continue;
            }

            // An exact project-name match returns at once; otherwise the first service match is
            // kept as a fallback.
            if (expectedProjectName is not null
                && c.Labels.TryGetValue(ComposeProjectLabel, out var proj)
                && string.Equals(proj, expectedProjectName, StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }

            // The service label is compared case-sensitively but the project label without case,
            // since project names are normalised to lowercase.
            serviceMatch ??= c;
        }

        return serviceMatch;
    }

    /// <summary>
    /// Compose's default project name is the launch directory's basename, lowercased and
    /// sanitised to <c>[a-z0-9-_]</c>. We approximate that without parsing the absolute path.
    /// Returns <c>null</c> when the basename can't be coerced into a usable identifier (e.g.
    /// the launch dir is "/" or pure punctuation) — caller then matches by service alone.
    /// </summary>
    internal static string? DeriveComposeProjectName(Project project)
    {
        if (string.IsNullOrWhiteSpace(project.Directory))
        {
            return null;
        }

        string? basename;
        try
        {
            // Trailing separators are trimmed first, because GetFileName returns an empty string
            // for "/srv/app/" but "app" for "/srv/app".
            basename = System.IO.Path.GetFileName(project.Directory.TrimEnd('/', '\\'));
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrEmpty(basename))
        {
            return null;
        }

        var sb = new System.Text.StringBuilder(basename.Length);
        foreach (var ch in basename.ToLowerInvariant())
        {
            // char.IsLetterOrDigit also admits non-ASCII letters and digits, so "Café App" becomes
            // "caféapp" rather than a strict [a-z0-9-_] name.
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
            {
                sb.Append(ch);
            }
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// The poll is cancelled before the dispatcher unlinks, so a late match cannot relink a session
    /// that has already exited.
    /// </summary>
    private void OnSessionExited(object? sender, IProcessSession session)
    {
        if (_activePolls.TryRemove(session.Id, out var cts))
        {
            try { cts.Cancel(); cts.Dispose(); }
            catch { /* dispose race */ }
        }

        _dispatcher.UnlinkSession(session.Id);
    }

    public void Dispose()
    {
        _sessions.SessionStarted -= OnSessionStarted;
        _sessions.SessionExited -= OnSessionExited;

        // Iterates over a snapshot so entries can be removed while looping; running polls see the
        // cancellation and stop.
        foreach (var (id, cts) in _activePolls.ToArray())
        {
            try { cts.Cancel(); cts.Dispose(); }
            catch { /* dispose race */ }

            _activePolls.TryRemove(id, out _);
        }
    }
}
