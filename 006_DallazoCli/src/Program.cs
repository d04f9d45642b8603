/*
 * Takes the first argument as a verb, passes the remaining arguments to the matching command and
 * returns that command's exit code. Main hooks Ctrl+C to one cancellation token shared by every
 * command, so a cancelled command ends with exit code 130. Any other uncaught exception is
 * reported on stderr as a general error. With no arguments, help is printed and success returned.
 */
using Dallazo.Cli.Commands;

namespace Dallazo.Cli;

/// <summary>
/// CLI front door. Pure command dispatcher — headless, fast cold start.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Ctrl+C triggers a cooperative shutdown via OperationCanceledException.
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel stops the runtime from ending the process, so commands can unwind
            // through the token instead.
            e.Cancel = true;
            try { cts.Cancel(); } catch { /* already cancelled */ }
        };

        try
        {
            // The await must stay inside the try, or faults from the command's task would escape
            // both catch blocks.
            return await DispatchAsync(args, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 130 is 128 plus signal number 2, the shell convention for an interrupt.
            return 130; // SIGINT-style
        }
        catch (Exception ex)
        {
            CliConsole.Error($"unexpected error: {ex.Message}");
            return CliExit.Error;
        }
    }

    private static Task<int> DispatchAsync(string[] args, CancellationToken ct)
    {
        // Returns a completed task so every switch arm has the same Task<int> type.
        static Task<int> Unknown(string verb)
        {
            CliConsole.Error($"unknown command: {verb}");
            CliConsole.Error("run `dallazo help` for usage.");
            return Task.FromResult(CliExit.UsageError);
        }

        if (args.Length == 0)
        {
            HelpCommand.Print();
            return Task.FromResult(CliExit.Ok);
        }

        var verb = args[0];
        // A lone verb such as `dallazo ping` gives an empty rest array, not null.
        var rest = args[1..];

        // Matching is exact and case-sensitive, so "Start" falls through to Unknown.
        return verb switch
        {
            "help" or "--help" or "-h" => Sync(HelpCommand.Print),
            "-v" or "--version"        => Sync(VersionCommand.Print),
            "ping"                     => PingCommand.RunAsync(rest, ct),
            "-s" or "start"            => StartCommand.RunAsync(rest, ct),
            "list" or "ls"             => ListCommand.RunAsync(rest, ct),
            "stop"                     => StopCommand.RunAsync(rest, ct),
            "delete" or "rm"           => DeleteCommand.RunAsync(rest, ct),
            "status"                   => StatusCommand.RunAsync(rest, ct),
            "history"                  => HistoryCommand.RunAsync(rest, ct),
            "diff"                     => DiffCommand.RunAsync(rest, ct),
            "verify"                   => VerifyCommand.RunAsync(rest, ct),
            "exec"                     => ExecCommand.RunAsync(rest, ct),
            "shell"                    => ShellCommand.RunAsync(rest, ct),
            "overlay"                  => OverlayCommand.RunAsync(rest, ct),
            _                          => Unknown(verb),
        };
    }

    /// <summary>For commands that don’t need a desktop boot — help, version.</summary>
    internal static Task<int> Sync(Action a)
    {
        a();
        return Task.FromResult(CliExit.Ok);
    }
}
