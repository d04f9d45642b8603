/*
 * Turns command-line arguments into a verify request, sends it to the desktop app, and reports the
 * verdict that comes back. Arguments are first checked and converted by TryParseArgs, which uses
 * TryConsumeOption for each flag and the unit parsers for the --max-* limits. RunAsync then makes
 * sure the app is running and streams events for the request. Each verdict event is printed either
 * as a stable JSON event (MapToJson) or as colored text (RenderHuman), and the verdict sets the
 * process exit code.
 */
using System.Globalization;
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// `dallazo verify &lt;project-ref&gt; [--check ...] [--max-* ...] [--session &lt;ref&gt;] [--json]`
/// — judge a session's recorded evidence against the requested checks
/// (<c>exit-code</c>, <c>no-anomalies</c>, <c>regression</c>) and limits
/// (<c>--max-memory</c>, <c>--max-cpu</c>, <c>--max-duration</c>).
///
/// The single <c>[project-ref]</c> positional selects the project.
///
/// Exit codes: 0 = Pass, 1 = Fail or an error while reaching the app,
/// 2 = Inconclusive or a usage error.
/// </summary>
internal static partial class VerifyCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // A parse failure returns the usage-error code before anything contacts the app.
        if (!TryParseArgs(args, out var parsed, out var error))
        {
            CliConsole.Error(error!);
            return CliExit.UsageError;
        }

        // A failed boot returns right away, so no request is sent to an app that is not there.
        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        var request = new CliVerifyRequest(
            parsed.ProjectRef!,
            parsed.SessionRef,
            parsed.CheckExitCode, parsed.CheckNoAnomalies, parsed.CheckRegression,
            parsed.MaxMemoryBytes, parsed.MaxCpuPercent, parsed.MaxDurationMs);

        // Starts at the inconclusive code, so a stream that ends without any verdict event exits
        // with 2.
        var exitCode = 2;
        await foreach (var ev in IpcClient.StreamAsync(request, ct: ct))
        {
            if (ev is CliVerifyEvent verdict)
            {
                if (parsed.Json) CliJson.WriteEvent(MapToJson(verdict));
                else RenderHuman(verdict);
                // Each verdict event overwrites the exit code, so if several arrive the last one
                // decides. Any verdict string not listed also maps to 2.
                exitCode = verdict.Verdict switch
                {
                    "pass" => 0,
                    "fail" => 1,
                    "inconclusive" => 2,
                    _ => 2,
                };
                // Streaming continues after a verdict, so later events are still read and printed.
                continue;
            }
            if (ev is CliErrorEvent err)
            {
                if (parsed.Json) CliJson.WriteEvent(new ErrorJsonEvent(err.Message));
                else CliConsole.Error(err.Message);
                // An error event ends the command at once, even if a verdict was already printed.
                return CliExit.Error;
            }
        }
        return exitCode;
    }

    // --- argument parsing ----------------------------------------------------

    private sealed partial class ParsedArgs
    {
        /// <summary>
        /// Every field is filled only by TryParseArgs; RunAsync reads them once parsing has
        /// succeeded.
        /// </summary>
        public string? ProjectRef { get; set; }
        public string? SessionRef { get; set; }
        public bool CheckExitCode { get; set; }
        public bool CheckNoAnomalies { get; set; }
        public bool CheckRegression { get; set; }
        /// <summary>
        /// A null limit means the flag was not given; a value is stored already converted, as
        /// bytes, percent or milliseconds.
        /// </summary>
        public long? MaxMemoryBytes { get; set; }
        public double? MaxCpuPercent { get; set; }
        public long? MaxDurationMs { get; set; }
        public bool Json { get; set; }
    }

    /// <summary>
    /// Checks are tried in a fixed order: --json, the value-taking options, then any other
    /// dash-prefixed token, then positionals. A flag given as the last argument with no value does
    /// not match TryConsumeOption, so it falls through and is reported as an unknown flag.
    /// </summary>
    private static bool TryParseArgs(string[] args, out ParsedArgs parsed, out string? error)
    {
        parsed = new ParsedArgs();
        error = null;
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];

            if (a == "--json")
            {
                parsed.Json = true;
                continue;
            }
            if (TryConsumeOption(args, ref i, "--session", out var sessionValue))
            {
                parsed.SessionRef = sessionValue;
                continue;
            }
            // Repeated --check options add up, so `--check exit-code --check regression` enables
            // both. A repeated --max-* or --session option keeps the last value.
            if (TryConsumeOption(args, ref i, "--check", out var checkValue))
            {
                switch (checkValue)
                {
                    case "exit-code": parsed.CheckExitCode = true;   break;
                    case "no-anomalies": parsed.CheckNoAnomalies = true; break;
                    case "regression": parsed.CheckRegression = true;  break;
                    default:
                        error = $"unknown --check value '{checkValue}'. Expected: " +
                                "exit-code | no-anomalies | regression.";
                        return false;
                }
                continue;
            }
            if (TryConsumeOption(args, ref i, "--max-memory", out var memValue))
            {
                if (!TryParseBytes(memValue!, out var bytes, out var reason))
                {
                    error = $"invalid --max-memory value '{memValue}': {reason}";
                    return false;
                }
                parsed.MaxMemoryBytes = bytes;
                continue;
            }
            if (TryConsumeOption(args, ref i, "--max-cpu", out var cpuValue))
            {
                if (!TryParsePercent(cpuValue!, out var pct, out var reason))
                {
                    error = $"invalid --max-cpu value '{cpuValue}': {reason}";
                    return false;
                }
                parsed.MaxCpuPercent = pct;
                continue;
            }
            if (TryConsumeOption(args, ref i, "--max-duration", out var durValue))
            {
                if (!TryParseDuration(durValue!, out var ms, out var reason))
                {
                    error = $"invalid --max-duration value '{durValue}': {reason}";
                    return false;
                }
                parsed.MaxDurationMs = ms;
                continue;
            }
            if (a.StartsWith("-", StringComparison.Ordinal))
            {
                error = $"unknown flag '{a}'. Run `dallazo help` for usage.";
                return false;
            }
            // Only the first positional is taken as the project; a second one is rejected below.
            if (parsed.ProjectRef is null)
            {
                parsed.ProjectRef = a;
                continue;
            }
            error = "too many positional arguments. Usage: dallazo verify <project-ref> [...checks]";
            return false;
        }

        // This also rejects a project ref made only of whitespace, such as `dallazo verify " "`.
        if (string.IsNullOrWhiteSpace(parsed.ProjectRef))
        {
            error = "missing <project-ref>. Usage: dallazo verify <project-ref> [--check ...] [--max-* ...]";
            return false;
        }
        // The arguments must request at least one check or limit; without one the command fails
        // here as a usage error.
        if (!parsed.HasAnyCheck)
        {
            error = "no checks specified. Pass at least one of --check exit-code | no-anomalies | regression " +
                    "or --max-memory / --max-cpu / --max-duration.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Matches both `--flag value` and `--flag=value`. On a match, advances
    /// `i` past the consumed value (when in the space-separated form) and
    /// emits the value into `value`.
    /// </summary>
    private static bool TryConsumeOption(string[] args, ref int i, string flag, out string? value)
    {
        // In the `--flag value` form the index is moved past the value, so the caller's loop skips
        // it. `--flag=` with nothing after it matches and gives an empty string.
        var a = args[i];
        if (a == flag)
        {
            if (i + 1 >= args.Length) { value = null; return false; }
            value = args[++i];
            return true;
        }
        var withEq = flag + "=";
        if (a.StartsWith(withEq, StringComparison.Ordinal))
        {
            value = a[withEq.Length..];
            return true;
        }
        value = null;
        return false;
    }

    // --- parsers -------------------------------------------------------------

    /// <summary>
    /// Accepts a non-negative float optionally followed by a byte-size suffix:
    /// `B` (default), `K`/`KB`, `M`/`MB`, `G`/`GB`. Case-insensitive. Returns
    /// false with a human-readable reason on unparseable input.
    /// </summary>
    internal static bool TryParseBytes(string input, out long bytes, out string error)
    {
        bytes = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(input)) { error = "empty value"; return false; }
        // The number prefix holds only digits and dots. A leading sign or an exponent ends it
        // early: "-5" leaves an empty prefix that fails to parse, and "1e3" leaves "E3" as an
        // unknown suffix.
        var cleaned = input.Trim();
        // Split a numeric prefix from a suffix.
        var idx = 0;
        while (idx < cleaned.Length && (char.IsDigit(cleaned[idx]) || cleaned[idx] == '.')) idx++;
        var numPart = cleaned[..idx];
        // The suffix is trimmed and upper-cased, so "512 mb" is read as 512 with suffix "MB",
        // giving 536870912 bytes.
        var unitPart = cleaned[idx..].Trim().ToUpperInvariant();
        if (!double.TryParse(numPart, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n < 0)
        {
            error = "expected a non-negative number, optionally followed by K/KB/M/MB/G/GB";
            return false;
        }
        var multiplier = unitPart switch
        {
            ""   or "B"        => 1.0,
            "K"  or "KB"       => 1024.0,
            "M"  or "MB"       => 1024.0 * 1024,
            "G"  or "GB"       => 1024.0 * 1024 * 1024,
            _                  => -1.0,
        };
        if (multiplier < 0)
        {
            error = $"unknown size suffix '{unitPart}' (expected K/KB/M/MB/G/GB)";
            return false;
        }
        var total = n * multiplier;
        if (total > long.MaxValue) { error = "value too large"; return false; }
        // The cast drops any fraction: "1.5G" gives exactly 1610612736, while "0.1K" gives 102.4,
        // stored as 102.
        bytes = (long)total;
        return true;
    }

    /// <summary>
    /// Accepts a non-negative float optionally followed by `%`. Returns false
    /// with a reason on unparseable input.
    /// </summary>
    internal static bool TryParsePercent(string input, out double percent, out string error)
    {
        percent = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(input)) { error = "empty value"; return false; }
        var cleaned = input.Trim();
        // Only one trailing % is removed; "%" alone leaves an empty string that fails to parse.
        if (cleaned.EndsWith("%", StringComparison.Ordinal)) cleaned = cleaned[..^1];
        // NumberStyles.Float accepts a sign and an exponent, so "1e2" gives 100 and "-5" parses
        // but is refused just below. No upper bound is applied, so "250%" is accepted as 250.
        if (!double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
        {
            error = "expected a number (optionally followed by %)";
            return false;
        }
        if (n < 0) { error = "percent must be non-negative"; return false; }
        percent = n;
        return true;
    }

    /// <summary>
    /// Accepts a non-negative float optionally followed by `ms` (default), `s`,
    /// `m`, or `h`, case-insensitive. The wire value is always milliseconds.
    /// </summary>
    internal static bool TryParseDuration(string input, out long ms, out string error)
    {
        ms = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(input)) { error = "empty value"; return false; }
        var cleaned = input.Trim();
        var idx = 0;
        while (idx < cleaned.Length && (char.IsDigit(cleaned[idx]) || cleaned[idx] == '.')) idx++;
        var numPart = cleaned[..idx];
        // The suffix is lower-cased, so "MS" and "Sec" are accepted. The spelled forms "sec" and
        // "min" are also allowed.
        var unitPart = cleaned[idx..].Trim().ToLowerInvariant();
        if (!double.TryParse(numPart, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n < 0)
        {
            error = "expected a non-negative number, optionally followed by ms/s/m/h";
            return false;
        }
        // Examples: "250" gives 250, "1.5m" gives 90000, and "2h" gives 7200000 milliseconds.
        var multiplier = unitPart switch
        {
            ""     or "ms"  => 1.0,
            "s"    or "sec" => 1000.0,
            "m"    or "min" => 60 * 1000.0,
            "h"             => 60 * 60 * 1000.0,
            _               => -1.0,
        };
        if (multiplier < 0)
        {
            error = $"unknown duration suffix '{unitPart}' (expected ms/s/m/h)";
            return false;
        }
        var total = n * multiplier;
        if (total > long.MaxValue) { error = "value too large"; return false; }
        ms = (long)total;
        return true;
    }

    // --- mapping (wire DTO → stable JSON event DTO) -------------------------

    private static VerifyJsonEvent MapToJson(CliVerifyEvent verdict)
    {
        // Copies each check into the JSON type, field by field, keeping the order the app sent.
        var checks = new VerifyCheckData[verdict.Checks.Length];
        for (var i = 0; i < verdict.Checks.Length; i++)
        {
            var c = verdict.Checks[i];
            checks[i] = new VerifyCheckData(c.Name, c.Status, c.Detail, c.Limit, c.Observed);
        }
        return new VerifyJsonEvent(
            verdict.ProjectId, verdict.ProjectName, verdict.SessionId,
            verdict.Verdict, checks);
    }

    // --- human rendering -----------------------------------------------------

    private static void RenderHuman(CliVerifyEvent verdict)
    {
        // A verdict string not listed here is printed as it came, without color.
        var verdictColored = verdict.Verdict switch
        {
            "pass"         => AnsiColors.Stdout("PASS",         "\u001B[32m\u001B[1m"),
            "fail"         => AnsiColors.Stdout("FAIL",         "\u001B[31m\u001B[1m"),
            "inconclusive" => AnsiColors.Stdout("INCONCLUSIVE", "\u001B[33m\u001B[1m"),
            _              => verdict.Verdict,
        };

        // Header: "verify <name> (<short session id>)  <VERDICT>"
        CliConsole.Out($"{AnsiColors.Stdout($"verify {verdict.ProjectName} ({Shorten(verdict.SessionId)})", "\u001B[1m")}  {verdictColored}");
        CliConsole.Out(string.Empty);

        foreach (var c in verdict.Checks)
        {
            // A check status not listed gets a blank marker, so the columns still line up.
            var marker = c.Status switch
            {
                "pass"         => AnsiColors.Stdout("✓", "\u001B[32m\u001B[1m"),
                "fail"         => AnsiColors.Stdout("✗", "\u001B[31m\u001B[1m"),
                "inconclusive" => AnsiColors.Stdout("?", "\u001B[33m\u001B[1m"),
                _ => " ",
            };
            // PadRight only pads, so a name longer than 18 characters pushes its detail text
            // further right instead of being cut.
            CliConsole.Out($"  {marker}  {c.Name.PadRight(18)}  {c.Detail}");
        }
    }

    /// <summary>First 8 chars of a session id, for compact display.</summary>
    private static string Shorten(string sessionId)
        => sessionId.Length < 8 ? sessionId : sessionId[..8];
}
