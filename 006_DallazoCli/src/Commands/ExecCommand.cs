using Dallazo.Cli.Json;
using Dallazo.Core.Cli;

namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo exec &lt;project-ref&gt; "&lt;command&gt;" [--json]</c> — one-shot
/// run of <c>command</c> inside an already-registered project with full
/// resource monitoring. The agent equivalent of <c>dallazo start</c>, with two
/// deliberate differences:
///
///   1. The override command is mandatory (positional). Without it there
///      would be no reason to call exec instead of start.
///   2. The project must be idle. The desktop refuses the spawn when a
///      session is already running — single-instance discipline. Agents who
///      want to replace a running session use <c>dallazo stop</c> first; this
///      keeps the exec verb semantically clean (one-shot only).
///
/// JSON mode emits the same NDJSON event families as <c>dallazo start
/// --json</c>: <c>session_started</c> → <c>log_line</c>* →
/// <c>session_exited</c>. Agents can pipe through the same parsers; only
/// the command verb in their CLI invocation differs.
///
/// Pre-stream errors (desktop not running, bad arguments) print to
/// stderr and exit non-zero with no JSON.
/// </summary>
internal static class ExecCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // Exit code 2 marks a usage error, kept apart from the 1 used for desktop or stream
        // failures so callers can tell the two cases apart.
        if (!TryParseArgs(args, out string? projectRef, out string? command, out bool json, out string? parseError))
        {
            CliConsole.Error(parseError!);
            return CliExit.UsageError;
        }

        // Nothing has been written to stdout yet, so a failed boot leaves JSON consumers with an
        // empty stream.
        if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        var request = new CliExecRequest(projectRef!, command!);
        // Stamped locally when session_started arrives and used only to derive durationMs. If no
        // start event came first, the duration falls back to 0.
        DateTimeOffset? sessionStartedAt = null;
        int exitCode = CliExit.Error;
        await foreach (CliEvent evt in IpcClient.StreamAsync(request, ct: ct))
        {
            switch (evt)
            {
                case CliSessionStartedEvent started:
                    // This is the CLI's receive time, not the desktop's spawn time, so durationMs
                    // includes IPC latency but not the time spent before the event arrived.
                    sessionStartedAt = DateTimeOffset.UtcNow;
                    if (json)
                    {
                        CliJson.WriteEvent(new SessionStartedJsonEvent(
                            started.SessionId, started.ProjectId, started.ProjectName, started.WasAutoRegistered));
                    }
                    else
                    {
                        CliConsole.Success($"exec '{started.ProjectName}': session {Shorten(started.SessionId)} — `{command}`. Press Ctrl+C to stop.");
                    }
                    break;

                case CliLogEvent log:
                    if (json)
                    {
                        CliJson.WriteEvent(new LogLineJsonEvent(
                            log.Stream == global::Dallazo.Core.Models.LogStream.StdErr ? "stderr" : "stdout",
                            log.Line));
                    }
                    else if (log.Stream == global::Dallazo.Core.Models.LogStream.StdErr)
                    {
                        CliConsole.RawStdErr(log.Line);
                    }
                    else
                    {
                        CliConsole.RawStdOut(log.Line);
                    }
                    break;

                case CliSessionExitedEvent exited:
                    // A null exit code is reported as 0, both as the process exit code and in the
                    // human message. The JSON event still carries the raw nullable value.
                    exitCode = exited.ExitCode ?? 0;
                    if (json)
                    {
                        // The difference is truncated toward zero, so a run of 1234.9 ms reports
                        // 1234.
                        long durationMs = sessionStartedAt is DateTimeOffset startedAt
                            ? (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds
                            : 0;
                        // The second argument is always false here. Exec never reports the session
                        // as stopped through this field.
                        CliJson.WriteEvent(new SessionExitedJsonEvent(exited.ExitCode, false, durationMs));
                    }
                    else if (exitCode == 0)
                    {
                        CliConsole.Success("exec finished cleanly (code 0).");
                    }
                    else
                    {
                        CliConsole.Warn($"exec finished with code {exitCode}.");
                    }
                    break;

                // An error event ends the stream immediately with exit 1, and any events after it
                // are never read.
                case CliErrorEvent errorEvent:
                    if (json)
                    {
                        CliJson.WriteEvent(new ErrorJsonEvent(errorEvent.Message));
                    }
                    else
                    {
                        CliConsole.Error(errorEvent.Message);
                    }
                    // Returning here leaves the await foreach, which disposes the stream
                    // enumerator.
                    return CliExit.Error;
            }
        }

        // If the stream ends without an exit event (the desktop quit or the pipe broke), this is
        // still the initial 1, a runtime failure.
        return exitCode;
    }

    private static bool TryParseArgs(
        string[] args,
        out string? projectRef,
        out string? command,
        out bool json,
        out string? error)
    {
        projectRef = null;
        command = null;
        json = false;
        error = null;

        foreach (string arg in args)
        {
            // --json is accepted in any position and may repeat; later positional slots are
            // unaffected by it.
            if (arg == "--json")
            {
                json = true;
                continue;
            }

            // Any other token starting with "-" is rejected, so a command that begins with a dash
            // cannot be passed as a positional.
            if (arg.StartsWith("-", StringComparison.Ordinal))
            {
                error = $"unknown flag '{arg}'. Usage: dallazo exec <project-ref> \"<command>\" [--json]";
                return false;
            }

            if (projectRef is null)
            {
                projectRef = arg;
            }
            else if (command is null)
            {
                command = arg;
            }
            else
            {
                // Only two positionals are allowed. The hint rebuilds the quoted form from the
                // pieces seen so far: `a b c` suggests `exec a "b c"`.
                error = $"too many arguments. Quote the command: dallazo exec {projectRef} \"{command} {arg}\"";
                return false;
            }
        }

        // Whitespace-only values count as missing, so `exec " " "x"` fails here rather than at the
        // desktop.
        if (string.IsNullOrWhiteSpace(projectRef))
        {
            error = "missing <project-ref>. Usage: dallazo exec <project-ref> \"<command>\" [--json]";
            return false;
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            error = "missing <command>. Usage: dallazo exec <project-ref> \"<command>\" [--json]";
            return false;
        }

        return true;
    }

    private static string Shorten(string sessionId)
        => sessionId.Length < 8 ? sessionId : sessionId[..8];
}
