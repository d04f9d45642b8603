/*
 * Reports the state of one project: it reads a project reference and an optional --json flag,
 * returns early unless DesktopBoot.EnsureRunningAsync succeeds, then sends a CliStatusRequest over
 * IpcClient and handles each streamed event as it arrives. Status events are either mapped to JSON
 * records for CliJson or rendered as coloured text, and an error event ends the command with an
 * error exit code. The text view shows the running session if there is one, otherwise the last
 * finished session, otherwise a no-history hint. Small helpers format durations, byte counts,
 * transfer rates and session IDs for that view.
 */
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

internal static class StatusCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // Bad arguments return the usage-error code before any boot attempt or IPC traffic
        // happens.
        if (!TryParseArgs(args, out var projectRef, out var json, out var error))
        {
            CliConsole.Error(error!);
            return CliExit.UsageError;
        }

        // When the boot check returns false, no request is sent and the command exits with the
        // generic error code.
        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
            return CliExit.Error;

        var request = new CliStatusRequest(projectRef!);

        // Every status event is printed as it arrives, so a stream carrying several of them prints
        // several reports; event types other than the two below are skipped.
        await foreach (var ev in IpcClient.StreamAsync(request, ct: ct))
        {
            switch (ev)
            {
                case CliStatusEvent s:
                    if (json)
                        CliJson.WriteEvent(MapToJson(s));
                    else
                        RenderHuman(s);
                    break;

                case CliErrorEvent err:
                    if (json)
                        CliJson.WriteEvent(new ErrorJsonEvent(err.Message));
                    else
                        CliConsole.Error(err.Message);
                    // The first error event stops reading the stream, in both JSON and text mode.
                    return CliExit.Error;
            }
        }
        return CliExit.Ok;
    }

    /// <summary>
    /// --json may appear anywhere, and the first positional argument becomes the project reference.
    /// For example, ["web","--json"] yields "web" with JSON on, while ["a","b"] fails with "too
    /// many arguments".
    /// </summary>
    private static bool TryParseArgs(string[] args, out string? projectRef, out bool json, out string? error)
    {
        projectRef = null;
        json = false;
        error = null;

        foreach (var arg in args)
        {
            if (arg == "--json")
            {
                json = true;
                continue;
            }
            // Only the exact --json flag reaches this point unrejected, so "-j" or a lone "-" is
            // reported as an unknown flag.
            if (arg.StartsWith('-'))
            {
                error = $"unknown flag '{arg}'. Usage: dallazo status <project-ref> [--json]";
                return false;
            }
            if (projectRef is null)
            {
                projectRef = arg;
                continue;
            }
            error = $"too many arguments. Usage: dallazo status <project-ref> [--json]";
            return false;
        }

        // This catches an empty argument list and also a whitespace-only positional such as " ".
        if (string.IsNullOrWhiteSpace(projectRef))
        {
            error = "missing <project-ref>. Usage: dallazo status <project-ref> [--json]";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies the event field by field into JSON records, keeping null for a missing current
    /// session, latest sample or last session.
    /// </summary>
    private static StatusJsonEvent MapToJson(CliStatusEvent s) =>
        new(s.ProjectId, s.ProjectName, s.Directory, s.LaunchCommand, s.IsRunning,
            CurrentSession: s.CurrentSession is null ? null : new CurrentSessionData(
                s.CurrentSession.SessionId, s.CurrentSession.StartedAt, s.CurrentSession.DurationMs,
                s.CurrentSession.GitBranch,
                LatestSample: s.CurrentSession.LatestSample is null ? null : new ResourceSampleData(
                    s.CurrentSession.LatestSample.Timestamp,
                    s.CurrentSession.LatestSample.CpuPercent,
                    s.CurrentSession.LatestSample.MemoryBytes,
                    s.CurrentSession.LatestSample.DiskReadBps,
                    s.CurrentSession.LatestSample.DiskWriteBps,
                    s.CurrentSession.LatestSample.NetSentBps,
                    s.CurrentSession.LatestSample.NetReceivedBps)),
            LastSession: s.LastSession is null ? null : new LastSessionData(
                s.LastSession.SessionId, s.LastSession.StartedAt, s.LastSession.ExitedAt,
                s.LastSession.ExitCode, s.LastSession.Outcome,
                s.LastSession.ManuallyStopped, s.LastSession.WasOrphaned,
                s.LastSession.DurationMs, s.LastSession.GitBranch,
                MapAggregates(s.LastSession.Aggregates)));

    /// <summary>
    /// A null aggregates object stays null; otherwise all counters are copied, including those the
    /// text view never shows.
    /// </summary>
    private static SessionAggregatesData? MapAggregates(CliSessionAggregates? a) =>
        a is null ? null : new SessionAggregatesData(
            a.SampleCount,
            a.AvgCpuPercent, a.PeakCpuPercent, a.P95CpuPercent,
            a.AvgMemoryBytes, a.PeakMemoryBytes,
            a.PeakDiskReadBps, a.PeakDiskWriteBps,
            a.TotalDiskReadBytes, a.TotalDiskWriteBytes,
            a.PeakNetSentBps, a.PeakNetReceivedBps,
            a.TotalNetSentBytes, a.TotalNetReceivedBytes);

    /// <summary>
    /// Prints a three-line header, then one section: current session, last session, or a hint.
    /// </summary>
    private static void RenderHuman(CliStatusEvent s)
    {
        var state = s.IsRunning
            ? AnsiColors.Stdout("RUNNING", AnsiColors.Green + AnsiColors.Bold)
            : AnsiColors.Stdout("stopped", AnsiColors.Dim);
        CliConsole.Out($"{AnsiColors.Stdout(s.ProjectName, AnsiColors.Bold)}  {state}");
        CliConsole.Out(AnsiColors.Stdout($"  {s.Directory}", AnsiColors.Dim));
        CliConsole.Out(AnsiColors.Stdout($"  $ {s.LaunchCommand}", AnsiColors.Dim));
        CliConsole.Out(string.Empty);

        // A live session takes priority, and the early return means the last session is not shown
        // while a project runs.
        if (s.CurrentSession is { } cur)
        {
            CliConsole.Out(AnsiColors.Stdout("CURRENT SESSION", AnsiColors.Bold + AnsiColors.Cyan));
            CliConsole.Out($"  session    {Shorten(cur.SessionId)}");
            CliConsole.Out($"  started    {cur.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
            CliConsole.Out($"  uptime     {FormatDuration(cur.DurationMs)}");
            if (!string.IsNullOrEmpty(cur.GitBranch))
                CliConsole.Out($"  branch     {cur.GitBranch}");
            // Before any resource sample exists, a placeholder line stands in for the sample
            // block.
            if (cur.LatestSample is { } sample)
            {
                CliConsole.Out(string.Empty);
                CliConsole.Out(AnsiColors.Stdout("LATEST SAMPLE", AnsiColors.Bold + AnsiColors.Cyan));
                CliConsole.Out($"  cpu        {sample.CpuPercent:F1} %");
                CliConsole.Out($"  memory     {FormatBytes(sample.MemoryBytes)}");
                CliConsole.Out($"  disk       {FormatBytesPerSec(sample.DiskReadBps)} r / {FormatBytesPerSec(sample.DiskWriteBps)} w");
                CliConsole.Out($"  net        {FormatBytesPerSec(sample.NetSentBps)} ↑ / {FormatBytesPerSec(sample.NetReceivedBps)} ↓");
            }
            else
            {
                CliConsole.Out($"  sample     {AnsiColors.Stdout("(waiting for first tick…)", AnsiColors.Dim)}");
            }
            return;
        }

        // With neither a current nor a last session, only the hint is printed after the header.
        if (s.LastSession is not { } last)
        {
            CliConsole.Out(AnsiColors.Stdout("(no history yet — project hasn't been run)", AnsiColors.Dim));
            return;
        }

        var outcome = ColorOutcome(last.Outcome);
        CliConsole.Out(AnsiColors.Stdout("LAST SESSION", AnsiColors.Bold + AnsiColors.Cyan));
        CliConsole.Out($"  session    {Shorten(last.SessionId)}  {outcome}");
        CliConsole.Out($"  started    {last.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        // Duration, exit code and branch lines are left out when the value is null or empty.
        if (last.DurationMs is { } dur) CliConsole.Out($"  duration   {FormatDuration(dur)}");
        if (last.ExitCode is { } code) CliConsole.Out($"  exit code  {code}");
        if (!string.IsNullOrEmpty(last.GitBranch)) CliConsole.Out($"  branch     {last.GitBranch}");

        // Only average CPU, peak CPU and peak memory are printed here; the other aggregates appear
        // only in JSON output.
        if (last.Aggregates is { } a)
        {
            CliConsole.Out(string.Empty);
            CliConsole.Out(AnsiColors.Stdout("AGGREGATES", AnsiColors.Bold + AnsiColors.Cyan));
            if (a.AvgCpuPercent   is { } avg) CliConsole.Out($"  cpu avg    {avg:F1} %");
            if (a.PeakCpuPercent  is { } pk)  CliConsole.Out($"  cpu peak   {pk:F1} %");
            if (a.PeakMemoryBytes is { } pm)  CliConsole.Out($"  mem peak   {FormatBytes(pm)}");
        }
    }

    /// <summary>
    /// Any outcome string not listed here is printed as is, without colour.
    /// </summary>
    private static string ColorOutcome(string outcome) => outcome switch
    {
        "success"  => AnsiColors.Stdout(outcome, AnsiColors.Green + AnsiColors.Bold),
        "failed"   => AnsiColors.Stdout(outcome, AnsiColors.Red + AnsiColors.Bold),
        "orphaned" => AnsiColors.Stdout(outcome, AnsiColors.Red),
        "stopped"  => AnsiColors.Stdout(outcome, AnsiColors.Yellow),
        "running"  => AnsiColors.Stdout(outcome, AnsiColors.Cyan + AnsiColors.Bold),
        _          => outcome,
    };

    /// <summary>
    /// 3,725,000 ms gives "1h 02m 05s", 65,000 ms gives "1m 05s" and 4,500 ms gives "4.5s". Hours
    /// come from TotalHours, so 25 hours prints as "25h", not as days.
    /// </summary>
    private static string FormatDuration(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        if (ts.TotalHours >= 1)   return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds:D2}s";
        return $"{ts.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Uses 1024 steps: 1023 gives "1023 B", 1536 gives "1.5 KB", and 3,221,225,472 gives "3.00
    /// GB". Gigabytes keep two decimals and are the largest unit.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)        return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024)           return $"{kb:F1} KB";
        double mb = kb / 1024.0;
        if (mb < 1024)           return $"{mb:F1} MB";
        double gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }

    /// <summary>
    /// Zero and negative rates both print as "0 B/s".
    /// </summary>
    private static string FormatBytesPerSec(long bps) =>
        bps <= 0 ? "0 B/s" : $"{FormatBytes(bps)}/s";

    /// <summary>
    /// Keeps the first eight characters; shorter IDs pass through unchanged.
    /// </summary>
    private static string Shorten(string sessionId) =>
        sessionId.Length >= 8 ? sessionId[..8] : sessionId;
}
