/*
 * Starts a downloaded update chosen by its file extension and reports only whether a process was
 * started. LaunchAsync checks that the file exists, resolves its absolute path, then tries three
 * routes in order: mark an AppImage executable and run it, install a .deb through pkexec and
 * apt-get, or hand the file to xdg-open. Every route ends in Start, which builds the argument list
 * and returns whether Process.Start gave back a process. The work runs synchronously, so the
 * returned task is already complete and the cancellation token is not read.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Linux.Launching;
using Dallazo.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Updates;

/// <summary>
/// Starts a downloaded update: an AppImage is made executable and run, a .deb is installed with
/// <c>pkexec apt-get install</c>, anything else (or a .deb without pkexec) goes to
/// <c>xdg-open</c>. True only means the installer process started.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxInstallerLauncher : IInstallerLauncher
{
    private readonly ILogger<LinuxInstallerLauncher> _logger;

    public LinuxInstallerLauncher(ILogger<LinuxInstallerLauncher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<bool> LaunchAsync(string installerPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            _logger.LogWarning("Installer {Path} does not exist.", installerPath);
            return Task.FromResult(false);
        }

        // Resolved once, so the extension checks and every route below use the same absolute path.
        var fullPath = Path.GetFullPath(installerPath);
        if (fullPath.EndsWith(".AppImage", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Adds the three execute bits and keeps the existing mode, so 0644 becomes 0755.
                File.SetUnixFileMode(fullPath, File.GetUnixFileMode(fullPath)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not mark {Path} executable.", fullPath);
                // Without the execute bit the AppImage could not be run, so the method stops here
                // and returns false.
                return Task.FromResult(false);
            }
            return Task.FromResult(Start(fullPath));
        }

        // A .deb with no pkexec on PATH falls through to the xdg-open route below.
        if (fullPath.EndsWith(".deb", StringComparison.OrdinalIgnoreCase)
            && LinuxExternalLauncher.FindOnPath("pkexec") is { } pkexec)
        {
            // Each argument is a separate ArgumentList entry with no shell in between, so a path
            // containing spaces stays one argument.
            return Task.FromResult(Start(pkexec, "apt-get", "install", "-y", fullPath));
        }

        if (LinuxExternalLauncher.FindOnPath("xdg-open") is { } xdg)
        {
            return Task.FromResult(Start(xdg, fullPath));
        }

        _logger.LogInformation("No way to open {Path}: xdg-open is not on PATH.", fullPath);
        return Task.FromResult(false);
    }

    private bool Start(string fileName, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Disposing releases only our handle; the installer keeps running and is not waited
            // for.
            using var process = Process.Start(psi);
            return process is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start installer {FileName}.", fileName);
            return false;
        }
    }
}
