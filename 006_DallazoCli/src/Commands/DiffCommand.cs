/*
 * Compares two sessions through the desktop app and prints the result either as a table or as JSON
 * events. Arguments are parsed first, then the app is started if needed, then a diff request is
 * streamed over IPC. In JSON mode each metric is written as soon as it arrives. In human mode
 * metrics are buffered and rendered as a table only after the stream ends cleanly. An error event
 * ends the command at once with an error exit code, and the unit-aware helpers turn each raw
 * number into readable text.
 */
using System.Globalization;
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo diff &lt;session-a&gt; &lt;session-b&gt; [--json]</c>. Renders a
/// side-by-side metric comparison of two sessions.
/// </summary>
/// <remarks>
/// Human-mode formatting:
/// - Columns: metric name (left-aligned), value_a, value_b, delta
///   (signed, with explicit '+' on positive deltas) and delta percent.
///   Direction up = red, direction down = green, neutral = dim.
/// - JSON mode emits one <see cref="DiffMetricJsonEvent"/> per metric for
///   downstream tooling.
/// </remarks>
internal static class DiffCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // TryParseArgs sets parseError whenever it returns false, so the null-forgiving operator
        // cannot hide a missing message here.
        if (!TryParseArgs(args, out string? refA, out string? refB, out bool json, out string? parseError))
        {
            CliConsole.Error(parseError!);
            return CliExit.UsageError;
        }

        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        // Buffering is needed only in human mode, because column output is printed after the full
        // stream has been read.
        var metrics = new List<CliDiffMetricEvent>();
        var request = new CliDiffRequest(refA!, refB!);

        await foreach (var evt in IpcClient.StreamAsync(request, ct: ct))
        {
            switch (evt)
            {
                case CliDiffMetricEvent metric:
                    if (json)
                    {
                        CliJson.WriteEvent(new DiffMetricJsonEvent(
                            Metric: metric.Metric,
                            Unit: metric.Unit,
                            A: metric.A,
                            B: metric.B,
                            Delta: metric.Delta,
                            DeltaPercent: metric.DeltaPercent,
                            Direction: metric.Direction));
                    }
                    else
                    {
                        metrics.Add(metric);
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
                    // Returning from inside await foreach disposes the stream, and any metrics
                    // buffered so far are dropped without being rendered.
                    return CliExit.Error;
            }
        }

        // Reaching this point means the stream finished without an error event.
        if (!json)
        {
            RenderHuman(refA!, refB!, metrics);
        }

        return CliExit.Ok;
    }

    private static bool TryParseArgs(string[] args, out string? refA, out string? refB, out bool json, out string? error)
    {
        refA = null;
        refB = null;
        json = false;
        error = null;
        // Argument order is free, so "a --json b" gives refA "a", refB "b" and json true. Any
        // other argument starting with '-', including a lone "-", is rejected.
        foreach (var arg in args)
        {
            if (arg == "--json")
            {
                json = true;
                continue;
            }
            if (arg.StartsWith("-", StringComparison.Ordinal))
            {
                error = $"unknown flag '{arg}'. Usage: dallazo diff <session-a> <session-b> [--json]";
                return false;
            }
            if (refA is null)
            {
                refA = arg;
            }
            else if (refB is null)
            {
                refB = arg;
            }
            else
            {
                error = "too many arguments. Usage: dallazo diff <session-a> <session-b> [--json]";
                return false;
            }
        }

        // This catches both a missing second ref and refs made only of whitespace.
        if (string.IsNullOrWhiteSpace(refA) || string.IsNullOrWhiteSpace(refB))
        {
            error = "missing session refs. Usage: dallazo diff <session-a> <session-b> [--json]";
            return false;
        }
        return true;
    }

    private static void RenderHuman(
        string refA,
        string refB,
        IReadOnlyList<CliDiffMetricEvent> rows)
    {
        // Header for the comparison pair, using refs cut to their first 8 characters.
        string labelA = Shorten(refA);
        string labelB = Shorten(refB);
        CliConsole.Out(AnsiColors.Stdout($"diff {labelA} -> {labelB}", AnsiColors.Bold + AnsiColors.Cyan));
        CliConsole.Out(string.Empty);

        // The header line is still printed when the response holds no metrics.
        if (rows.Count == 0)
        {
            CliConsole.Out(AnsiColors.Stdout("(no metrics - empty response)", AnsiColors.Dim));
            return;
        }

        const int metricWidth = 24;
        const int valueWidth = 14;
        const int deltaWidth = 14;
        const int percentWidth = 10;
        // PadRight only pads and never truncates, so a metric name longer than 24 characters
        // pushes the later columns to the right.
        string headerRow = $"{"METRIC".PadRight(metricWidth)}  {"A".PadRight(valueWidth)}  {"B".PadRight(valueWidth)}  {"CHANGE".PadRight(deltaWidth)}  {"CHANGE %".PadRight(percentWidth)}";
        CliConsole.Out(AnsiColors.Stdout(headerRow, AnsiColors.Bold + AnsiColors.Cyan));

        foreach (var row in rows)
        {
            string metric = row.Metric.PadRight(metricWidth);
            string a = Format(row.A, row.Unit).PadRight(valueWidth);
            string b = Format(row.B, row.Unit).PadRight(valueWidth);
            string delta = FormatDelta(row.Delta, row.Unit).PadRight(deltaWidth);
            // A null percent shows as "-". A value of 12.345 becomes "+12.3%", and the explicit
            // '+' comes from the first format section.
            string percent = (row.DeltaPercent is { } p ? $"{p:+0.0;-0.0;0.0}%" : "-").PadRight(percentWidth);
            // The cells are padded before they are coloured, so the ANSI codes do not count toward
            // column width. Any direction other than "up" or "down" is shown dim.
            string coloredChangeCells = row.Direction switch
            {
                "up" => AnsiColors.Stdout(delta, AnsiColors.Red + AnsiColors.Bold) + "  " +
                        AnsiColors.Stdout(percent, AnsiColors.Red),
                "down" => AnsiColors.Stdout(delta, AnsiColors.Green + AnsiColors.Bold) + "  " +
                          AnsiColors.Stdout(percent, AnsiColors.Green),
                _ => AnsiColors.Stdout(delta, AnsiColors.Dim) + "  " +
                     AnsiColors.Stdout(percent, AnsiColors.Dim),
            };
            CliConsole.Out($"{metric}  {a}  {b}  {coloredChangeCells}");
        }
    }

    /// <summary>
    /// A null value shows as "-", and units not listed below fall back to general "G" formatting.
    /// </summary>
    private static string Format(double? value, string unit)
    {
        if (value is null)
        {
            return "-";
        }
        double v = value.Value;
        // The long casts truncate fractions, so 1536.9 bytes becomes 1536 and then "1.5 KB".
        return unit switch
        {
            "percent" => $"{v:F1}%",
            "bytes" => FormatBytes((long)v),
            "bytes_per_second" => FormatBytes((long)v) + "/s",
            "milliseconds" => FormatDuration((long)v),
            "count" => v.ToString("N0", CultureInfo.InvariantCulture),
            _ => v.ToString("G", CultureInfo.InvariantCulture),
        };
    }

    private static string FormatDelta(double? value, string unit)
    {
        if (value is null)
        {
            return "-";
        }
        double v = value.Value;
        // The sign is split from the magnitude so the same unit formatting applies to both
        // directions, e.g. -2048 bytes gives "-2.0 KB". Zero gets a space instead of a sign.
        string sign = v > 0 ? "+" : v < 0 ? "-" : " ";
        double magnitude = Math.Abs(v);
        string body = unit switch
        {
            "percent" => $"{magnitude:F1}%",
            "bytes" => FormatBytes((long)magnitude),
            "bytes_per_second" => FormatBytes((long)magnitude) + "/s",
            "milliseconds" => FormatDuration((long)magnitude),
            "count" => magnitude.ToString("N0", CultureInfo.InvariantCulture),
            _ => magnitude.ToString("G", CultureInfo.InvariantCulture),
        };
        return sign + body;
    }

    /// <summary>
    /// Each step divides by 1024, so 5,242,880 becomes 5120 KB and then "5.0 MB". Values of 1024 MB
    /// or more become GB with two decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        double kb = bytes / 1024.0;
        if (kb < 1024)
        {
            return $"{kb:F1} KB";
        }
        double mb = kb / 1024.0;
        if (mb < 1024)
        {
            return $"{mb:F1} MB";
        }
        double gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }

    /// <summary>
    /// 3,725,000 ms gives "1h 02m 05s", 65,000 gives "1m 05s" and 1,500 gives "1.5s". Hours come
    /// from TotalHours, so durations past a day keep counting hours instead of wrapping.
    /// </summary>
    private static string FormatDuration(long ms)
    {
        var span = TimeSpan.FromMilliseconds(ms);
        if (span.TotalHours >= 1)
        {
            return $"{(int)span.TotalHours}h {span.Minutes:D2}m {span.Seconds:D2}s";
        }
        if (span.TotalMinutes >= 1)
        {
            return $"{span.Minutes}m {span.Seconds:D2}s";
        }
        return $"{span.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Refs shorter than 8 characters are returned whole.
    /// </summary>
    private static string Shorten(string sessionId)
    {
        // Show the first 8 characters.
        return sessionId.Length >= 8 ? sessionId[..8] : sessionId;
    }
}
