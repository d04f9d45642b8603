using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Updates;

/// <summary>
/// Starts a downloaded update with <c>open</c>: a .pkg opens in Installer, a .dmg is mounted and
/// shown in Finder. True only means <c>open</c> accepted the file.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacInstallerLauncher : IInstallerLauncher
{
    private readonly ILogger<MacInstallerLauncher> _logger;

    public MacInstallerLauncher(ILogger<MacInstallerLauncher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> LaunchAsync(string installerPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            _logger.LogWarning("Installer {Path} does not exist.", installerPath);
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            psi.ArgumentList.Add(Path.GetFullPath(installerPath));
            using var process = Process.Start(psi)!;
            // open returns at once with 0 once the handling app has the file.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                _logger.LogWarning("open refused installer {Path} (exit {Code}).", installerPath, process.ExitCode);
            }
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to open installer {Path}.", installerPath);
            return false;
        }
    }
}
