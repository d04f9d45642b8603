using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo delete &lt;project-ref&gt;</c>. Sends a delete request for the
/// given project to the running desktop app and reports the outcome.
/// </summary>
internal static class DeleteCommand
{
    /// <summary>
    /// Exit codes are 2 for a usage error, 1 for a failed boot or a reported error, and 0
    /// otherwise, including when the stream ends with no events.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        if (args.Length == 0)
        {
            CliConsole.Error("missing project ref. Usage: dallazo delete <project-ref>");
            return CliExit.UsageError;
        }

        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        var request = new CliDeleteRequest(args[0]);

        await foreach (var evt in IpcClient.StreamAsync(request, ct: ct))
        {
            switch (evt)
            {
                case CliAckEvent ack:
                    CliConsole.Success(ack.Message);
                    break;
                case CliErrorEvent err:
                    CliConsole.Error(err.Message);
                    // The first error event ends the command, so events after it are never read.
                    return CliExit.Error;
            }
        }

        return CliExit.Ok;
    }
}
