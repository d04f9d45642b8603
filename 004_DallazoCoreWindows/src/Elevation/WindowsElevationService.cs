using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Dallazo.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Windows.Elevation;

/// <summary>
/// Elevated means the process token holds the Administrators role. A relaunch asks UAC through
/// the shell's <c>runas</c> verb, with this process's arguments; a declined prompt returns false.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsElevationService : IElevationService
{
    private readonly ILogger<WindowsElevationService> _logger;
    private readonly Lazy<bool> _isElevated = new(() =>
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    });

    public WindowsElevationService(ILogger<WindowsElevationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsElevated => _isElevated.Value;

    /// <summary>UAC can prompt on every Windows desktop.</summary>
    public bool CanRequestElevation => true;

    public Task<bool> RestartElevatedAsync()
    {
        // Already elevated counts as success, and no relaunch happens.
        if (IsElevated) return Task.FromResult(true);
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
        {
            _logger.LogWarning("Cannot relaunch elevated: ProcessPath is missing.");
            return Task.FromResult(false);
        }

        try
        {
            var psi = new ProcessStartInfo(self) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.CurrentDirectory };
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // Declining the UAC prompt lands here too (ERROR_CANCELLED).
            _logger.LogWarning(ex, "Failed to relaunch Dallazo as administrator.");
            return Task.FromResult(false);
        }
    }
}
