/*
 * Starts an installer from a file path and reports success as a boolean.
 */
namespace Dallazo.Core.Updates;

public interface IInstallerLauncher
{
    Task<bool> LaunchAsync(string installerPath, CancellationToken cancellationToken = default);
}
