/*
 * Runs the history subcommand: parses arguments, makes sure the desktop host is running, then
 * streams a history request over IPC. Each returned session is printed either as a JSON event or
 * as a row of a colored table. Arguments are parsed before the host check, so a usage error never
 * starts the host. JSON events are written as they arrive, while table rows are buffered and
 * printed once the stream ends. An error event from the host ends the command at once.
 */
using System.Globalization;
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo history &lt;ref&gt; [--limit N]</c> — lists past sessions for a
/// project, newest first. Exit codes: 0 success, 1 unreachable / host
/// reported an error, 2 invalid args.
/// </summary>
internal static class HistoryCommand
{
    /// <summary>
    /// Sent to the host inside the request; the returned rows are not trimmed locally.
    /// </summary>
    private const int DefaultLimit = 10;

    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        if (!TryParseArgs(args, out var projectRef, out var limit, out var json, out var error))
        {
            CliConsole.Error(error!);
            return CliExit.UsageError;
        }

        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        // Filled only in table mode, because the table is printed after every row has arrived.
        var rows = new List<CliHistorySessionEvent>();
        var request = new CliHistoryRequest(projectRef!, limit);

        await using (var enumerator = IpcClient.StreamAsync(request, ct: ct).GetAsyncEnumerator())
        {
            while (await enumerator.MoveNextAsync())
            {
                switch (enumerator.Current)
                {
                    case CliHistorySessionEvent session:
                        if (json)
                        {
                            CliJson.WriteEvent(MapToJson(session));
                        }
                        else
                        {
                            rows.Add(session);
                        }
                        break;
                    // Reading stops here, so any rows already buffered in table mode are dropped
                    // and no table is printed.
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

        if (!json)
        {
            RenderHuman(rows);
        }
        return CliExit.Ok;
    }

    private static bool TryParseArgs(string[] args, out string? projectRef, out int limit, out bool json, out string? error)
    {
        projectRef = null;
        limit = DefaultLimit;
        json = false;
        error = null;
        // A manual index is used because TryConsumeOption may move i onto the value of a
        // space-separated option.
        var i = 0;

        while (i < args.Length)
        {
            var a = args[i];
            if (a == "--json")
            {
                json = true;
                i++;
                continue;
            }

            // Accepts both '--limit 5' and '--limit=5'. Zero, negatives and non-numbers are
            // rejected, and a later --limit overrides an earlier one.
            if (TryConsumeOption(args, ref i, "--limit", out var limitStr))
            {
                if (!int.TryParse(limitStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lv) || lv <= 0)
                {
                    error = $"invalid --limit value '{limitStr}'. Expected a positive integer.";
                    return false;
                }
                limit = lv;
                i++;
                continue;
            }

            // This check runs after the known flags, so any other dash-prefixed token, including a
            // negative number, is an unknown flag rather than the project reference.
            if (a.StartsWith("-", StringComparison.Ordinal))
            {
                error = $"unknown flag '{a}'. Usage: dallazo history <project-ref> [--limit N] [--json]";
                return false;
            }

            // The first positional argument becomes the reference, and a second one falls through
            // to the too-many-arguments error.
            if (projectRef is null)
            {
                projectRef = a;
                i++;
                continue;
            }

            error = "too many arguments. Usage: dallazo history <project-ref> [--limit N] [--json]";
            return false;
        }

        // Also rejects a whitespace-only reference, which the loop accepted as a positional
        // argument.
        if (string.IsNullOrWhiteSpace(projectRef))
        {
            error = "missing <project-ref>. Usage: dallazo history <project-ref> [--limit N] [--json]";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true with the value for 'flag value', moving i onto the value, or for 'flag=value'
    /// in one token. Returns false without moving i when the token doesn't match or the flag is the
    /// last argument.
    /// </summary>
    private static bool TryConsumeOption(string[] args, ref int i, string flag, out string? value)
    {
        var arg = args[i];
        if (arg == flag)
        {
            if (i + 1 >= args.Length) { value = null; return false; }
            value = args[++i];
            return true;
        }
        var prefix = flag + "=";
        if (arg.StartsWith(prefix, StringComparison.Ordinal))
        {
            value = arg[prefix.Length..];
            return true;
        }
        value = null;
        return false;
    }

    private static HistorySessionJsonEvent MapToJson(CliHistorySessionEvent row) =>
        new(
            SessionId: row.SessionId,
            ProjectId: row.ProjectId,
            StartedAt: row.StartedAt,
            ExitedAt: row.ExitedAt,
            ExitCode: row.ExitCode,
            Outcome: row.Outcome,
            ManuallyStopped: row.ManuallyStopped,
            WasOrphaned: row.WasOrphaned,
            DurationMs: row.DurationMs,
            GitBranch: row.GitBranch,
            Aggregates: MapAggregates(row.Aggregates));

    /// <summary>
    /// Null aggregates stay null in the JSON. The arguments are positional, so their order must
    /// follow the constructor's parameter order.
    /// </summary>
    private static SessionAggregatesData? MapAggregates(CliSessionAggregates? a) =>
        a is null ? null : new SessionAggregatesData(
            a.SampleCount, a.AvgCpuPercent, a.PeakCpuPercent, a.P95CpuPercent,
            a.AvgMemoryBytes, a.PeakMemoryBytes,
            a.PeakDiskReadBps, a.PeakDiskWriteBps, a.TotalDiskReadBytes, a.TotalDiskWriteBytes,
            a.PeakNetSentBps, a.PeakNetReceivedBps, a.TotalNetSentBytes, a.TotalNetReceivedBytes);

    private static void RenderHuman(IReadOnlyList<CliHistorySessionEvent> rows)
    {
        if (rows.Count == 0)
        {
            CliConsole.Out(AnsiColors.Stdout("(no sessions yet — project hasn't been run)", AnsiColors.Dim));
            return;
        }

        // These header widths (19, 8, 12, 9, 10) must match the PadRight widths used for each row
        // below.
        CliConsole.Out(AnsiColors.Stdout(
            $"{"STARTED".PadRight(19)}  {"OUTCOME".PadRight(8)}  {"DURATION".PadRight(12)}  {"CPU avg".PadRight(9)}  {"RAM peak".PadRight(10)}  ID",
            AnsiColors.Bold + AnsiColors.Cyan));

        foreach (var session in rows)
        {
            // The format is exactly 19 characters wide and is shown in the local time zone.
            var started = session.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).PadRight(19);
            var rawOutcome = session.Outcome.PadRight(8);
            // Padding is applied before coloring so the ANSI escape codes don't count toward the
            // column width.
            var outcome = ColorOutcome(session.Outcome, rawOutcome);
            var duration = (session.DurationMs is { } d ? FormatDuration(d) : "—").PadRight(12);

            string cpuCell = "—".PadRight(9);
            string ramCell = "—".PadRight(10);
            if (session.Aggregates is { } agg)
            {
                if (agg.AvgCpuPercent is { } cpu) cpuCell = $"{cpu:F1} %".PadRight(9);
                if (agg.PeakMemoryBytes is { } mem) ramCell = FormatBytes(mem).PadRight(10);
            }

            // Shows only the first 8 characters of the id, and shorter ids are printed whole.
            var shortId = session.SessionId.Length >= 8 ? session.SessionId[..8] : session.SessionId;
            var sessionIdCell = AnsiColors.Stdout(shortId, AnsiColors.Dim);
            CliConsole.Out($"{started}  {outcome}  {duration}  {cpuCell}  {ramCell}  {sessionIdCell}");
        }
    }

    /// <summary>
    /// Unknown outcomes are returned uncolored but keep their padding.
    /// </summary>
    private static string ColorOutcome(string outcome, string padded) => outcome switch
    {
        "success"  => AnsiColors.Stdout(padded, AnsiColors.Green + AnsiColors.Bold),
        "failed"   => AnsiColors.Stdout(padded, AnsiColors.Red + AnsiColors.Bold),
        "orphaned" => AnsiColors.Stdout(padded, AnsiColors.Red),
        "stopped"  => AnsiColors.Stdout(padded, AnsiColors.Yellow),
        "running"  => AnsiColors.Stdout(padded, AnsiColors.Cyan + AnsiColors.Bold),
        _          => padded,
    };

    /// <summary>
    /// Uses the largest unit reached: 3,725,000 ms gives '1h 02m 05s', 65,000 ms gives '1m 05s',
    /// and 4,500 ms gives '4.5s'. Hours come from TotalHours, so a 26-hour run shows '26h'.
    /// </summary>
    private static string FormatDuration(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        }
        if (ts.TotalMinutes >= 1)
        {
            return $"{ts.Minutes}m {ts.Seconds:D2}s";
        }
        return $"{ts.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Uses 1024-based units: 1,536 gives '1.5 KB' and 3,221,225,472 gives '3.00 GB', the only unit
    /// shown with two decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long K = 1024, M = K * 1024, G = M * 1024;
        if (bytes < K) return $"{bytes} B";
        if (bytes < M) return $"{bytes / (double)K:F1} KB";
        if (bytes < G) return $"{bytes / (double)M:F1} MB";
        return $"{bytes / (double)G:F2} GB";
    }
}
