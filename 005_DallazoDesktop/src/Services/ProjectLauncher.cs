using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Views.Dialogs;

namespace Dallazo.Desktop.Services;

/// <summary>
/// UI-side wrapper around <see cref="ProjectManager.RunAsync"/> that runs the per-launch
/// pre-flight check (<see cref="ProjectManager.PreflightAsync"/>) and shows the matching
/// dialog before committing the launch.
/// </summary>
public sealed class ProjectLauncher : IProjectLauncher
{
    private readonly ProjectManager _projects;
    private readonly SessionManager _sessions;
    private readonly IDialogService _dialogs;
    private readonly ILogger<ProjectLauncher> _logger;

    public ProjectLauncher(
        ProjectManager projects,
        SessionManager sessions,
        IDialogService dialogs,
        ILogger<ProjectLauncher> logger)
    {
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IProcessSession?> LaunchAsync(Project project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Already running? Skip the pre-flight and return the existing session.
        var existing = _sessions.GetActiveSessionForProject(project.Id);
        // A project that is already running gets its existing session back, with no pre-flight and
        // no second launch.
        if (existing is not null)
            return existing;

        var preflight = await _projects.PreflightAsync(project, cancellationToken).ConfigureAwait(false);
        // A clean pre-flight launches without any dialog. The plan it produced is passed on, so
        // the run uses what was checked.
        if (preflight.IsClean)
            return await _projects.RunAsync(project, LaunchSource.Gui, preflight.Plan, cancellationToken).ConfigureAwait(false);

        var choice = await _dialogs.ShowLaunchPreflightAsync(project, preflight).ConfigureAwait(false);
        // Any answer other than Launch, including closing the dialog, returns null.
        if (choice != PreflightDialogResult.Launch)
            return null;

        // Defensive: if the report carries blocking errors, RunAsync will reject the same
        // launch. Surface that cleanly rather than throwing into the caller.
        if (preflight.HasErrors || !preflight.CanLaunch)
        {
            // A blocked launch returns null, which the caller cannot tell apart from a cancel. The
            // reason only reaches the log.
            _logger.LogInformation(
                "User chose Launch but pre-flight is blocked for {Name}; refusing.",
                project.Name);
            return null;
        }

        return await _projects.RunAsync(project, LaunchSource.Gui, preflight.Plan, cancellationToken).ConfigureAwait(false);
    }
}
