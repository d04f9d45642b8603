using Dallazo.Core.Models;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Launches a project from the UI, running the pre-flight check first.
/// </summary>
public interface IProjectLauncher
{
    /// <summary>
    /// Returns the running session (the existing one when the project already runs), or
    /// <c>null</c> when the user cancelled or the launch was refused.
    /// </summary>
    Task<IProcessSession?> LaunchAsync(Project project, CancellationToken cancellationToken = default);
}
