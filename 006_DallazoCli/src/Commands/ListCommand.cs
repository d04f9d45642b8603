/*
 * Runs the list subcommand: it rejects any argument other than --json, makes sure the desktop host
 * is running, then streams a list request over IPC. Each project-list event becomes one JSON event
 * per project or an aligned table. An error event ends the command with an error exit.
 */
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo list [--json]</c> — lists every registered project, either as a
/// table or as one JSON event per project.
/// </summary>
internal static class ListCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        if (!TryParseArgs(args, out var json, out var error))
        {
            CliConsole.Error(error!);
            return CliExit.UsageError;
        }

        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        var request = new CliListRequest();
        await using (var enumerator = IpcClient.StreamAsync(request, ct: ct).GetAsyncEnumerator())
        {
            while (await enumerator.MoveNextAsync())
            {
                switch (enumerator.Current)
                {
                    case CliProjectListEvent projects:
                        if (json)
                        {
                            foreach (var p in projects.Projects)
                            {
                                CliJson.WriteEvent(new ProjectJsonEvent(p.Id, p.Name, p.Directory, p.LaunchCommand, p.IsRunning, p.SessionId));
                            }
                        }
                        else
                        {
                            Render(projects.Projects);
                        }
                        break;
                    case CliErrorEvent err:
                        if (json)
                        {
                            CliJson.WriteEvent(new ErrorJsonEvent(err.Message));
                        }
                        else
                        {
                            CliConsole.Error(err.Message);
                        }
                        return CliExit.Error;
                }
            }
        }

        return CliExit.Ok;
    }

    /// <summary>
    /// Any token other than --json fails, including a positional one, while repeating --json is
    /// harmless.
    /// </summary>
    private static bool TryParseArgs(string[] args, out bool json, out string? error)
    {
        json = false;
        error = null;
        foreach (var a in args)
        {
            if (a == "--json")
            {
                json = true;
                continue;
            }
            error = $"unknown argument '{a}'. Usage: dallazo list [--json]";
            return false;
        }
        return true;
    }

    private static void Render(CliProjectInfo[] projects)
    {
        // The empty case must return here, because Max below throws on an empty array.
        if (projects.Length == 0)
        {
            CliConsole.Out(AnsiColors.Stdout("(no projects registered)", AnsiColors.Dim));
            return;
        }

        // Each width is the longest value, clamped between the header's length and a cap, and null
        // values count as 0. With a longest name of 55 characters the column is 40 wide and that
        // name is truncated.
        var nameWidth = Math.Min(40, Math.Max(4, projects.Max(p => p.Name?.Length ?? 0)));
        var dirWidth = Math.Min(60, Math.Max(9, projects.Max(p => p.Directory?.Length ?? 0)));
        CliConsole.Out(AnsiColors.Stdout($"{"STATUS".PadRight(7)}  {"NAME".PadRight(nameWidth)}  {"DIRECTORY".PadRight(dirWidth)}  ID",
            AnsiColors.Bold + AnsiColors.Cyan));
        foreach (var p in projects)
        {
            // Both labels are 7 characters long, and padding happens before coloring so ANSI codes
            // stay out of the width.
            var statusText = (p.IsRunning ? "RUNNING" : "stopped").PadRight(7);
            var status = p.IsRunning
                ? AnsiColors.Stdout(statusText, AnsiColors.Green + AnsiColors.Bold)
                : AnsiColors.Stdout(statusText, AnsiColors.Dim);
            var name = Truncate(p.Name ?? string.Empty, nameWidth).PadRight(nameWidth);
            var dir = AnsiColors.Stdout(Truncate(p.Directory ?? string.Empty, dirWidth).PadRight(dirWidth), AnsiColors.Dim);
            var shortId = AnsiColors.Stdout(p.Id.Length >= 8 ? p.Id[..8] : p.Id, AnsiColors.Dim);
            CliConsole.Out($"{status}  {name}  {dir}  {shortId}");
        }
    }

    /// <summary>
    /// Returns at most max characters, with the ellipsis taking the last slot: 'abcdef' with max 4
    /// becomes 'abc…'. With max 0 or 1 the text is cut without an ellipsis.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (value.Length <= max)
        {
            return value;
        }
        return max <= 1 ? value[..max] : value[..(max - 1)] + "…";
    }
}
