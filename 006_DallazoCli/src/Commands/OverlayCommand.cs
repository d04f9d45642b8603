/*
 * Reads the requested overlay action from the arguments, makes sure the desktop is up, then sends
 * one overlay request over IPC and prints each ack or error it streams back.
 */
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo overlay [show|hide|toggle|status]</c> — drive the desktop overlay.
///
/// Ensures the desktop is running first (auto-launch), then streams the desktop's reply
/// (an ack, or an error).
/// </summary>
internal static class OverlayCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // With no arguments the action stays "toggle"; if several valid arguments are given the
        // last one wins, so "show off" sends "hide".
        var action = "toggle";
        foreach (var arg in args)
        {
            if (arg is "show" or "hide" or "toggle" or "status")
            {
                action = arg;
            }
            else if (arg is "on") { action = "show"; }
            else if (arg is "off") { action = "hide"; }
            else
            {
                CliConsole.Error($"unknown argument '{arg}'. Usage: dallazo overlay [show|hide|toggle|status]");
                return CliExit.UsageError;
            }
        }

        // Arguments are fully parsed before this point, so an unknown argument returns a usage
        // error without contacting or starting the desktop.
        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            CliConsole.Error("could not reach the Dallazo desktop.");
            return CliExit.Error;
        }

        await foreach (var ev in IpcClient.StreamAsync(new CliOverlayRequest(action), ct: ct)
            .ConfigureAwait(false))
        {
            switch (ev)
            {
                case CliAckEvent ack: CliConsole.Success(ack.Message); break;
                case CliErrorEvent err: CliConsole.Error(err.Message); return CliExit.Error;
            }
        }

        return CliExit.Ok;
    }
}
