using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Elevation;

/// <summary>
/// macOS elevation. <see cref="IsElevated"/> checks
/// <c>geteuid() == 0</c> once per process. <see cref="RestartElevatedAsync"/>
/// re-launches the running executable through
/// <c>/usr/bin/osascript</c> with <c>do shell script ... with administrator
/// privileges</c>, which pops the standard native password dialog.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacElevationService : IElevationService
{
    /// <summary>
    /// Appended to the relaunch command line at most once; matching elsewhere ignores case.
    /// </summary>
    private const string KeepProFlag = "--dallazo-keep-pro";

    private readonly ILogger<MacElevationService> _logger;
    private readonly Lazy<bool> _isElevated;

    public MacElevationService(ILogger<MacElevationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Thread-safe lazy, so the euid probe runs at most once per process even under concurrent
        // first reads.
        _isElevated = new Lazy<bool>(DetectElevation, true);
    }

    public bool IsElevated => _isElevated.Value;

    public bool CanRequestElevation
    {
        get
        {
            // osascript is a system binary on macOS; if it's missing we
            // can't prompt the user for admin credentials.
            return File.Exists("/usr/bin/osascript");
        }
    }

    public Task<bool> RestartElevatedAsync()
    {
        // Already root: nothing to relaunch, and the caller sees success.
        if (IsElevated)
        {
            return Task.FromResult(true);
        }

        if (!CanRequestElevation)
        {
            _logger.LogInformation(
                "osascript not available — cannot prompt for elevation from a GUI context.");
            return Task.FromResult(false);
        }

        try
        {
            var exePath = Environment.ProcessPath;
            // Environment.ProcessPath can be null; without a readable executable there is nothing
            // to hand to the shell.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                _logger.LogWarning(
                    "Cannot relaunch elevated: ProcessPath is missing or unreadable.");
                return Task.FromResult(false);
            }

            var sb = new StringBuilder();
            // Every piece is single-quoted before the whole string is wrapped for AppleScript, so
            // spaces and quotes in paths or args survive both layers.
            sb.Append(QuoteForShell(exePath));

            // Forward CLI args, and pass the keep-pro flag once so the
            // elevated child keeps the current tier.
            var hasKeepProAlready = false;
            var invocationArgs = Environment.GetCommandLineArgs();
            // Index 0 is the program itself, already added as exePath, so forwarding starts at 1.
            for (var i = 1; i < invocationArgs.Length; i++)
            {
                sb.Append(' ').Append(QuoteForShell(invocationArgs[i]));
                if (string.Equals(
                        invocationArgs[i],
                        KeepProFlag,
                        StringComparison.OrdinalIgnoreCase))
                {
                    hasKeepProAlready = true;
                }
            }

            if (!hasKeepProAlready)
            {
                sb.Append(' ').Append(QuoteForShell(KeepProFlag));
            }

            // administrator privileges opens the native macOS admin
            // password prompt.
            var osa =
                $"do shell script \"{EscapeForAppleScript(sb.ToString())}\" with administrator privileges";

            // The argument goes through ArgumentList, so osascript receives the script as one argv
            // entry with no further shell quoting.
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(osa);

            // Only the launch is awaited; true means osascript started, not that the user entered
            // a password or that the child ran.
            Process.Start(psi);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "Failed to relaunch Dallazo with osascript elevation.");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Root means an effective uid of 0, not the real uid.
    /// </summary>
    private static bool DetectElevation()
    {
        try
        {
            return LibcNative.GetEuid() == 0;
        }
        catch
        {
            // libc failed — fall back to a user-name check
            return string.Equals(
                Environment.UserName, "root", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Example: it's becomes 'it'\''s', which the shell reads back as it's.
    /// </summary>
    private static string QuoteForShell(string s)
    {
        // POSIX shell single quoting: close, escaped quote, reopen.
        return "'" + s.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Backslashes must be doubled first, or the backslashes added for quotes would be doubled too.
    /// </summary>
    private static string EscapeForAppleScript(string s)
    {
        // AppleScript escaping: backslash and double-quote.
        return s
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"");
    }
}
