/*
 * Reads a project's runtime settings synchronously and saves them asynchronously, returning an
 * apply result.
 */
namespace Dallazo.Core.Abstractions;

public interface IProjectSettingsService
{
    ProjectRuntimeSettings GetSettings(Models.Project project);

    Task<ProjectSettingsApplyResult> SaveAsync(
        Models.Project project,
        ProjectRuntimeSettings settings,
        CancellationToken cancellationToken = default);
}
