/*
 * Puts the dallazo command on a Unix user's PATH by symlinking ~/.local/bin/dallazo to the binary
 * from CliBinaryPath.ExpectedBinaryPath, and removes that link on uninstall. GetStatus counts any
 * dallazo that resolves on PATH as installed, not only this link. Failures are logged and returned
 * as unsuccessful results rather than thrown. Both async methods finish synchronously and ignore
 * the token.
 */
using System.IO;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Cli.PathInstall;

/// <summary>
/// macOS / Linux flavor of <see cref="IPathInstaller"/>. Symlinks the
/// <c>~/.local/bin/dallazo</c> path at the bundled CLI binary. If
/// <c>~/.local/bin</c> is not on PATH, the result detail hints at the
/// shell rc line to add.
/// </summary>
public sealed class UnixPathInstaller : IPathInstaller
{
    private readonly ILogger<UnixPathInstaller> _logger;
    /// <summary>
    /// Used only to name the shell rc file in the off-PATH advisory.
    /// </summary>
    private readonly UnixPlatformFlavor _flavor;

    public UnixPathInstaller(ILogger<UnixPathInstaller> logger, UnixPlatformFlavor flavor)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _flavor = flavor;
    }

    /// <summary>
    /// Rebuilt from the user profile on every read, e.g. /home/u/.local/bin for profile /home/u.
    /// </summary>
    private static string LocalBinDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin");

    private static string SymlinkPath => Path.Combine(LocalBinDir, "dallazo");

    /// <summary>
    /// The two flags come from different checks and can disagree: another dallazo on PATH gives
    /// IsInstalled true while BinaryAvailable is false.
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

    public Task<PathInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        string sourcePath = CliBinaryPath.ExpectedBinaryPath();
        // Checked before touching ~/.local/bin, so a missing build leaves any existing link in
        // place.
        if (!File.Exists(sourcePath))
        {
            return Task.FromResult(new PathInstallResult(
                Success: false,
                Message: $"CLI binary not found at {sourcePath}. Build the Dallazo.Cli project first.",
                RequiresUserAction: null));
        }

        try
        {
            Directory.CreateDirectory(LocalBinDir);

            // Remove any stale link / file before creating the symlink.
            var existing = new FileInfo(SymlinkPath);
            // Either test counts as an existing entry; a leftover entry at the name would make
            // CreateSymbolicLink throw.
            if (existing.Exists || existing.LinkTarget is not null)
            {
                try
                {
                    // Unlike UninstallAsync, this also removes a regular file at the path, not
                    // only a symlink.
                    existing.Delete();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to remove existing symlink at {Path}", SymlinkPath);
                    return Task.FromResult(new PathInstallResult(
                        Success: false,
                        Message: $"Could not replace existing file at {SymlinkPath}: {ex.Message}",
                        RequiresUserAction: null));
                }
            }

            // The link stores sourcePath as resolved at install time; a later move of the binary
            // is not followed.
            File.CreateSymbolicLink(SymlinkPath, sourcePath);

            string? advisory = null;
            // Install still succeeds when the directory is off PATH; the advisory in RequiresUserAction is the
            // only signal to the user.
            if (!IsLocalBinOnPath())
            {
                advisory =
                    $"~/.local/bin is not on your PATH. Add this line to your {_flavor.SuggestedRcFile()} and reopen your terminal: export PATH=\"$HOME/.local/bin:$PATH\"";
            }

            return Task.FromResult(new PathInstallResult(
                Success: true,
                Message: $"Linked {SymlinkPath} -> {sourcePath}",
                RequiresUserAction: advisory));
        }
        catch (UnauthorizedAccessException uaex)
        {
            _logger.LogWarning(uaex, "Symlink creation denied");
            return Task.FromResult(new PathInstallResult(
                Success: false,
                Message: $"Permission denied writing to {LocalBinDir}.",
                RequiresUserAction: null));
        }
        catch (IOException ioex)
        {
            _logger.LogWarning(ioex, "Symlink creation failed");
            return Task.FromResult(new PathInstallResult(
                Success: false,
                Message: $"Symlink creation failed: {ioex.Message}",
                RequiresUserAction: null));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PATH install failed");
            return Task.FromResult(new PathInstallResult(
                Success: false,
                Message: $"PATH install failed: {ex.Message}",
                RequiresUserAction: null));
        }
    }

    public Task<PathInstallResult> UninstallAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var link = new FileInfo(SymlinkPath);
            // Nothing at the path counts as success, so repeating an uninstall is harmless.
            if (!link.Exists && link.LinkTarget is null)
            {
                return Task.FromResult(new PathInstallResult(
                    Success: true,
                    Message: "Dallazo CLI symlink was not present.",
                    RequiresUserAction: null));
            }

            // Never delete a real file that happens to share the name —
            // only tear down our own symlink.
            if (link.LinkTarget is null)
            {
                return Task.FromResult(new PathInstallResult(
                    Success: false,
                    Message: $"{SymlinkPath} exists but is not a symlink — refusing to remove.",
                    RequiresUserAction: null));
            }

            // Removes the link itself, not the binary it points to.
            link.Delete();
            return Task.FromResult(new PathInstallResult(
                Success: true,
                Message: $"Removed {SymlinkPath}.",
                RequiresUserAction: null));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PATH uninstall failed");
            return Task.FromResult(new PathInstallResult(
                Success: false,
                Message: $"PATH uninstall failed: {ex.Message}",
                RequiresUserAction: null));
        }
    }

    /// <summary>
    /// Needs an exact ordinal match after trimming, so an entry written as $HOME/.local/bin or with
    /// a trailing slash does not count and the advisory still appears.
    /// </summary>
    private static bool IsLocalBinOnPath()
    {
        string? pathVar = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVar)) return false;
        return pathVar
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => string.Equals(dir.Trim(), LocalBinDir, StringComparison.Ordinal));
    }
}
