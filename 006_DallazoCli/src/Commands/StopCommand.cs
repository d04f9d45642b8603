/*
 * Stops a project: it takes the first argument as the project reference, runs the same DesktopBoot
 * check as the status command, then sends a CliStopRequest and prints each acknowledgement as a
 * success message. An error event ends the command with the error exit code.
 */
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

internal static class StopCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // Only args[0] is used; any extra arguments are ignored.
        if (args.Length == 0)
        {
            CliConsole.Error("missing project ref. Usage: dallazo stop <project-ref>");
            return CliExit.UsageError;
        }

        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
            return CliExit.Error;

        var request = new CliStopRequest(args[0]);

        await foreach (var ev in IpcClient.StreamAsync(request, ct: ct))
            switch (ev)
            {
                case CliAckEvent ack:
                    CliConsole.Success(ack.Message);
                    break;
                case CliErrorEvent err:
                    CliConsole.Error(err.Message);
                    return CliExit.Error;
            }

        return CliExit.Ok;
    }
}
