/*
 * Reports install status synchronously, while install and uninstall run asynchronously and return
 * a result.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IPathInstaller
{
    PathInstallStatus GetStatus();

    Task<PathInstallResult> InstallAsync(CancellationToken cancellationToken = default);

    Task<PathInstallResult> UninstallAsync(CancellationToken cancellationToken = default);
}
