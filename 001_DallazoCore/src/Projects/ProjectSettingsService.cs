using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Projects;

/// <summary>
/// Saves a project's CPU, memory and internet settings and applies them to its running session.
/// </summary>
public sealed class ProjectSettingsService : IProjectSettingsService
{
    private readonly ProjectManager _projects;
    private readonly SessionManager _sessions;
    private readonly IResourceControlService _control;

    public ProjectSettingsService(ProjectManager projects, SessionManager sessions, IResourceControlService control)
    {
        _projects = projects;
        _sessions = sessions;
        _control = control;
    }

    /// <summary>
    /// The profile's name is not part of the settings.
    /// </summary>
    public ProjectRuntimeSettings GetSettings(Project project) =>
        new(project.Throttling.CpuCores, project.Throttling.MemoryBytes, project.AllowInternet);

    public async Task<ProjectSettingsApplyResult> SaveAsync(
        Project project,
        ProjectRuntimeSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(settings);
        // A CPU and memory pair matching a default profile stores that profile. Any other pair is
        // stored as "Custom". The constructor order is name, memory, CPU.
        var profile = ThrottlingProfile.Defaults.FirstOrDefault(p => p.CpuCores == settings.CpuCores && p.MemoryBytes == settings.MemoryBytes)
            ?? new ThrottlingProfile("Custom", settings.MemoryBytes, settings.CpuCores);
        // Saved before anything is applied live. If the live apply throws, the new settings are
        // still kept for the next run.
        var saved = await _projects.SaveAsync(project with { Throttling = profile, AllowInternet = settings.AllowInternet }, cancellationToken).ConfigureAwait(false);

        ResourceControlResult? live = null;
        // With no running session, live stays null and the settings take effect at the next run.
        if (_sessions.GetActiveSessionForProject(saved.Id) is { } session)
        {
            live = await _control.ApplyAsync(session, settings.CpuCores, settings.MemoryBytes, settings.AllowInternet, cancellationToken).ConfigureAwait(false);
        }
        return new ProjectSettingsApplyResult(saved, live);
    }
}
