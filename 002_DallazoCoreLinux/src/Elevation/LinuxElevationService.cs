using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Elevation;

/// <summary>
/// Reports whether the process is running as root and can re-exec
/// itself under <c>pkexec</c> when elevation is requested. Callers that
/// get <c>false</c> out should surface a friendly message rather than
/// retrying.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxElevationService : IElevationService
{
    private readonly ILogger<LinuxElevationService> _logger;
    private readonly Lazy<bool> _isElevated;
    private readonly Lazy<string?> _pkexec;

    public LinuxElevationService(ILogger<LinuxElevationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _isElevated = new Lazy<bool>(DetectElevation, isThreadSafe: true);
        _pkexec = new Lazy<string?>(FindPkExec, isThreadSafe: true);
    }

    /// <summary>
    /// Computed once per instance. A change of identity later in the process lifetime is not
    /// reflected.
    /// </summary>
    public bool IsElevated => _isElevated.Value;

    /// <summary>
    /// True only if pkexec exists at a fixed location. PATH is not searched.
    /// </summary>
    public bool CanRequestElevation => _pkexec.Value is not null;

    public Task<bool> RestartElevatedAsync()
    {
        // Already root counts as success, and no relaunch happens.
        if (IsElevated) return Task.FromResult(true);
        string? pkexec = _pkexec.Value;
        if (pkexec is null)
        {
            _logger.LogInformation("pkexec not on PATH — cannot relaunch elevated from a GUI context. Run `sudo dallazo` from a terminal instead.");
            return Task.FromResult(false);
        }

        try
        {
            // Re-exec this same binary under pkexec so polkit can prompt for
            // credentials.
            string? self = Environment.ProcessPath;
            // Checks that the executable exists before handing it to pkexec.
            if (string.IsNullOrEmpty(self) || !File.Exists(self))
            {
                _logger.LogWarning("Cannot relaunch elevated: ProcessPath is missing or unreadable.");
                return Task.FromResult(false);
            }

            ProcessStartInfo psi = new()
            {
                FileName = pkexec,
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            psi.ArgumentList.Add(self);
            // Forward every CLI arg verbatim (skipping argv[0]) plus the
            // Dallazo marker argument, added once.
            string[] args = Environment.GetCommandLineArgs();
            bool sawBypass = false;
            // Starts at 1 to skip argv[0]. The marker check is case-insensitive, so an existing
            // "--DALLAZO-KEEP-PRO" is not duplicated.
            for (int i = 1; i < args.Length; i++)
            {
                psi.ArgumentList.Add(args[i]);
                if (string.Equals(args[i], "--dallazo-keep-pro", StringComparison.OrdinalIgnoreCase))
                    sawBypass = true;
            }
            if (!sawBypass) psi.ArgumentList.Add("--dallazo-keep-pro");

            // True means only that pkexec was started. Whether the user approved the prompt is not
            // observed, and the current process keeps running.
            Process.Start(psi);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to relaunch Dallazo with pkexec.");
            return Task.FromResult(false);
        }
    }

    private static bool DetectElevation()
    {
        try
        {
            // Checks the effective uid, so setuid launches count as elevated.
            return LibcNative.GetEuid() == 0;
        }
        catch
        {
            // Fallback for environments where libc interop is unavailable —
            // the username "root" is the portable signal.
            return string.Equals(Environment.UserName, "root", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The first existing path wins. Only these three locations are checked.
    /// </summary>
    private static string? FindPkExec()
    {
        // Standard install locations across major Linux distros.
        string[] candidates =
        {
            "/usr/bin/pkexec",
            "/usr/local/bin/pkexec",
            "/bin/pkexec",
        };
        foreach (string path in candidates)
        {
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
