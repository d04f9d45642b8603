using System.IO;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Cli;

/// <summary>
/// <see cref="IPathInstaller"/> for platforms without a supported install
/// path. It only reports whether the binary already resolves on PATH;
/// install and uninstall always report that they are not supported.
/// </summary>
internal sealed class NoopPathInstaller : IPathInstaller
{
    /// <summary>
    /// Installed means the binary resolves on PATH, whatever the location; the expected path only
    /// feeds BinaryAvailable.
    /// </summary>
    public PathInstallStatus GetStatus()
    {
        string expectedPath = CliBinaryPath.ExpectedBinaryPath();
        string? resolved = CliBinaryPath.ResolveOnPath();
        return new PathInstallStatus(
            IsInstalled: resolved is not null,
            ResolvedPath: resolved,
            ExpectedBinaryPath: expectedPath,
            BinaryAvailable: File.Exists(expectedPath));
    }

    /// <summary>
    /// Always fails without touching the file system, so callers can use this installer on any
    /// platform.
    /// </summary>
    public Task<PathInstallResult> InstallAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new PathInstallResult(
            Success: false,
            Message: "PATH installation is not supported on this platform yet.",
            RequiresUserAction: null));

    public Task<PathInstallResult> UninstallAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new PathInstallResult(
            Success: false,
            Message: "PATH uninstallation is not supported on this platform yet.",
            RequiresUserAction: null));
}
