using System.Diagnostics;
using Dallazo.Core.Cli;

namespace Dallazo.Cli;

/// <summary>
/// Desktop-boot helper. The CLI front door auto-starts the desktop
/// app on any command that needs it. When the desktop isn’t running
/// we spawn it via a transient child process and poll the IPC endpoint
/// until it answers or we hit the timeout.
///
/// The target binary is resolved through <see cref="CliBinaryPath"/>
/// so the desktop and CLI agree on the assembly name.
/// </summary>
internal static class DesktopBoot
{
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PollInterval    = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Ensure the desktop is answering IPC. If it isn’t, look for the
    /// `dallazo` binary next to the CLI, spawn it detached, and poll
    /// until the pipe responds. Returns true if the desktop is
    /// reachable when this method returns.
    /// </summary>
    public static async Task<bool> EnsureRunningAsync(CancellationToken ct)
    {
        // Fast path: if the desktop already answers, nothing is spawned and no status line is
        // printed.
        if (await IpcClient.IsServerAliveAsync(ct).ConfigureAwait(false))
            return true;

        var desktopPath = CliBinaryPath.ExpectedDesktopBinaryPath();
        // Checked up front so a missing install produces a readable message rather than a
        // process-start exception.
        if (!File.Exists(desktopPath))
        {
            CliConsole.Error($"the Dallazo desktop binary was not found next to this CLI ({desktopPath}).");
            CliConsole.Error("install Dallazo or run `dallazo` from the directory that contains it.");
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName        = desktopPath,
                UseShellExecute = false,
                CreateNoWindow  = true,
                WorkingDirectory = Path.GetDirectoryName(desktopPath)!,
                // Not the CLI's own stdout/stderr: a desktop holding them open would keep
                // `$(dallazo list)` or `dallazo list | jq` waiting until it exits.
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            psi.ArgumentList.Add("--tray");
            // We intentionally don’t keep a Process handle — the desktop
            // should out-live this short-lived CLI invocation.
            using var desktop = Process.Start(psi);
            desktop?.StandardOutput.Close();
            desktop?.StandardError.Close();
        }
        catch (Exception ex)
        {
            CliConsole.Error($"failed to spawn Dallazo desktop: {ex.Message}");
            return false;
        }

        // Printed only after a successful spawn, so a desktop that is already running produces no
        // startup noise.
        CliConsole.Status("starting Dallazo desktop in the background…");

        // The deadline uses wall-clock time. 15 s at 250 ms gives at most about 60 probes, fewer
        // if each probe itself takes time.
        var deadline = DateTime.UtcNow + StartupTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before each probe because the child was only just started. On Ctrl+C
            // this returns false rather than throwing.
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }

            if (await IpcClient.IsServerAliveAsync(ct).ConfigureAwait(false))
                return true;
        }

        CliConsole.Error("timed out waiting for Dallazo desktop to start.");
        return false;
    }
}
