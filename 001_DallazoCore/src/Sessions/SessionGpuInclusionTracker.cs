/*
 * Keeps the GPU registry in step with session lifecycle events, subscribing in the constructor.
 * When a session starts, its flag comes from its project's IncludeGpu if it has a project id, or
 * from the global ShowGpuStats setting if not. Any failure records false. When a session exits,
 * its entry is dropped. Dispose detaches both handlers.
 */
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Writes <see cref="SessionGpuRegistry"/> from session lifecycle events:
/// latches each session's effective GPU-inclusion once when the session
/// starts, and removes the entry when the process exits.
/// </summary>
public sealed class SessionGpuInclusionTracker : IDisposable
{
    private readonly SessionManager _sessions;
    private readonly Abstractions.IProjectStore _projects;
    private readonly Settings.SettingsService _settings;
    private readonly SessionGpuRegistry _registry;
    private readonly ILogger<SessionGpuInclusionTracker> _logger;

    public SessionGpuInclusionTracker(
        SessionManager sessions,
        Abstractions.IProjectStore projects,
        Settings.SettingsService settings,
        SessionGpuRegistry registry,
        ILogger<SessionGpuInclusionTracker> logger)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Only sessions started after construction get an entry, because earlier start events
        // reach no handler.
        _sessions.SessionStarted += OnSessionStarted;
        _sessions.SessionExited += OnSessionExited;
    }

    /// <summary>
    /// As an async void event handler, any exception that escapes would not reach the caller, so
    /// the whole body sits inside the try.
    /// </summary>
    private async void OnSessionStarted(object? sender, Models.IProcessSession session)
    {
        try
        {
            var projectId = _sessions.GetProjectId(session.Id);
            bool latched;
            if (projectId is { } id)
            {
                var project = await _projects.GetAsync(id).ConfigureAwait(false);
                // A project id whose project lookup returns null yields false rather than the
                // global setting.
                latched = project?.IncludeGpu ?? false;
            }
            else
            {
                // Sessions without a project fall back to the global setting.
                latched = _settings.Current.ShowGpuStats;
            }
            _registry.Set(session.Id, latched);
        }
        catch (Exception ex)
        {
            // Fail closed: a missing/failed lookup keeps GPU sampling off.
            _logger.LogTrace(ex, "GPU-inclusion lookup failed for session {SessionId}; GPU sampling off", session.Id);
            _registry.Set(session.Id, false);
        }
    }

    private void OnSessionExited(object? sender, Models.IProcessSession session)
    {
        _registry.Remove(session.Id);
    }

    public void Dispose()
    {
        // Unsubscribing ends updates to the registry from this tracker.
        _sessions.SessionStarted -= OnSessionStarted;
        _sessions.SessionExited -= OnSessionExited;
    }
}
