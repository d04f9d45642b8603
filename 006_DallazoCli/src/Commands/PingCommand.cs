/*
 * Parses an optional --json flag, checks the desktop answers over IPC, then sends a ping request
 * and reports each ack or error as console text or JSON events.
 */
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo ping [--json]</c> — check the desktop is reachable.
///
/// Only answers "is the desktop running" — it does not launch the desktop (use
/// <c>dallazo overlay</c> for that). Exit 0 when reachable, 1 when not.
/// </summary>
internal static class PingCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // TryParseArgs sets error whenever it returns false, which is why error is dereferenced
        // with the null-forgiving operator here.
        if (!TryParseArgs(args, out var json, out var error))
        {
            CliConsole.Error(error!);
            return CliExit.UsageError;
        }

        // The liveness probe gives an absent desktop its own message before any request is
        // streamed; in JSON mode this is written as a ping event with false, not as an error
        // event.
        if (!await IpcClient.IsServerAliveAsync(ct).ConfigureAwait(false))
        {
            if (json)
            {
                CliJson.WriteEvent(new PingJsonEvent("desktop is not running", false));
            }
            else
            {
                CliConsole.Error("desktop is not running.");
            }

            return CliExit.Error;
        }

        await foreach (var ev in IpcClient.StreamAsync(new CliPingRequest(), ct: ct)
            .ConfigureAwait(false))
        {
            if (ev is CliAckEvent ack)
            {
                if (json)
                {
                    CliJson.WriteEvent(new PingJsonEvent(ack.Message, true));
                }
                else
                {
                    CliConsole.Success(ack.Message);
                }
            }
            else if (ev is CliErrorEvent err)
            {
                if (json)
                {
                    CliJson.WriteEvent(new ErrorJsonEvent(err.Message));
                }
                else
                {
                    CliConsole.Error(err.Message);
                }

                // The first error reply ends the command with an error exit; any acks before it
                // have already been written.
                return CliExit.Error;
            }
        }

        return CliExit.Ok;
    }

    private static bool TryParseArgs(string[] args, out bool json, out string? error)
    {
        // Both out values are assigned up front so every return path leaves them set; repeating
        // "--json" is accepted.
        json = false;
        error = null;
        foreach (var arg in args)
        {
            if (arg == "--json")
            {
                json = true;
            }
            else
            {
                error = $"unknown argument '{arg}'. Usage: dallazo ping [--json]";
                return false;
            }
        }

        return true;
    }
}
