using System.Collections.Generic;
using System.IO;
using Dallazo.Cli.Json;
using Dallazo.Core.Cli;
using Dallazo.Core.Models;

namespace Dallazo.Cli.Commands;

/// <summary>
/// `dallazo start [command] [--name <name>] [--cmd "<command>"] [--attach | --no-attach] [--json]` — streams
/// the spawn log to stdout/stderr until the desktop app reports the session has ended. Ctrl+C in the CLI
/// cancels the connection. The desktop app keeps the project running independently; the CLI merely observes.
///
/// Before the request is sent, the CLI makes sure the desktop app is running and listening for IPC
/// requests. The request then flows through the standard IpcClient.
/// </summary>
internal static class StartCommand
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // Exit code 2 marks a usage error, kept distinct from 1 for runtime failures and from the
        // project's own exit code.
        if (!TryParseArgs(args, out var name, out var command, out var json, out var attachMode, out var error))
        {
            CliConsole.Error(error!);
            return CliExit.UsageError;
        }

        // Make sure the desktop app is up and its IPC listener is reachable before sending the request.
        if (!await Dallazo.Cli.DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false))
        {
            return CliExit.Error;
        }

        var req = new CliStartRequest(
            WorkingDirectory: Directory.GetCurrentDirectory(),
            Command: command,
            NameArg: name);

        IAsyncEnumerator<CliEvent>? stream = null;
        DateTimeOffset? sessionStartedAt = null;
        var exitCode = 0;
        var ended = false;

        try
        {
            stream = IpcClient.StreamAsync(req, ct: ct).GetAsyncEnumerator();
            while (await stream.MoveNextAsync())
            {
                switch (stream.Current)
                {
                    case CliAlreadyRunningEvent already:
                        // Some session is already alive for the project we resolved. Surface this
                        // BEFORE any of the "started" / spawn-log noise so the user understands why
                        // their `--cmd` flag wasn't honored. From this point the stream is a pure
                        // tailing-view of the existing session — exit semantics are identical to a
                        // fresh start.
                        if (json)
                        {
                            CliJson.WriteEvent(new AlreadyRunningJsonEvent(
                                already.SessionId, already.ProjectId, already.ProjectName,
                                already.LaunchSourceLabel, already.StartedAt));
                            // In JSON mode there is no prompt: --no-attach exits at once, otherwise
                            // the stream keeps tailing as if --attach were given, and no prompt or
                            // status text is mixed into the JSON Lines output.
                            if (attachMode == AttachMode.Refuse) return CliExit.Ok;
                            break;
                        }
                        PrintAlreadyRunningBanner(already);
                        var mode = attachMode;
                        if (mode == AttachMode.Prompt)
                        {
                            // Reading a line from a redirected stdin could consume piped data or
                            // block, so the prompt is avoided and attaching is refused.
                            if (Console.IsInputRedirected)
                            {
                                // No TTY to ask on — refuse to attach so a stray pipe doesn't start
                                // tailing log output to a job that has nowhere to read it.
                                CliConsole.Status("stdin is not a terminal — pass --attach to tail or --no-attach to suppress this message.");
                                mode = AttachMode.Refuse;
                            }
                            else
                            {
                                mode = PromptForAttach() ? AttachMode.ForceAttach : AttachMode.Refuse;
                            }
                        }

                        if (mode == AttachMode.Refuse)
                        {
                            CliConsole.Status(
                                $"not attaching. The session keeps running; tail it later with `dallazo start --attach` in the project's folder.");
                            // Returning exits the loop and the finally disposes the stream; the
                            // session itself is left running in the desktop app.
                            return CliExit.Ok;
                        }
                        CliConsole.Status("tailing live output. Press Ctrl+C to detach (the session keeps running).");
                        break;
                    case CliSessionStartedEvent started:
                        // Local clock is used so the JSON duration needs no agreement between the
                        // CLI and app clocks.
                        sessionStartedAt = DateTimeOffset.UtcNow;
                        if (json)
                        {
                            CliJson.WriteEvent(new SessionStartedJsonEvent(
                                started.SessionId, started.ProjectId, started.ProjectName, started.WasAutoRegistered));
                        }
                        else
                        {
                            if (started.WasAutoRegistered)
                            {
                                CliConsole.Warn($"auto-registered project '{AnsiColors.Stderr(started.ProjectName, "\u001B[1m")}'.");
                            }
                            CliConsole.Success($"started '{started.ProjectName}' (session {Shorten(started.SessionId)}). Press Ctrl+C to stop.");
                        }
                        break;
                    case CliLogEvent log:
                        if (json)
                        {
                            CliJson.WriteEvent(new LogLineJsonEvent(
                                log.Stream == LogStream.StdErr ? "stderr" : "stdout", log.Line));
                        }
                        else
                        {
                            // Raw passthrough — we preserve the spawned process's ANSI/escape bytes.
                            if (log.Stream == LogStream.StdErr) CliConsole.RawStdErr(log.Line);
                            else CliConsole.RawStdOut(log.Line);
                        }
                        break;
                    case CliSessionExitedEvent exited:
                        ended = true;
                        // A null exit code from the app is reported as 0, but the JSON event below
                        // still carries the original null.
                        exitCode = exited.ExitCode ?? 0;
                        if (json)
                        {
                            // Duration is measured from when this CLI saw the started event, not
                            // when the process began; when only an already-running event arrived
                            // it stays 0.
                            var durationMs = sessionStartedAt is { } t
                                ? (long)(DateTimeOffset.UtcNow - t).TotalMilliseconds
                                : 0;
                            CliJson.WriteEvent(new SessionExitedJsonEvent(exited.ExitCode, false, durationMs));
                        }
                        else if (exitCode == 0)
                        {
                            CliConsole.Success("project exited cleanly (code 0).");
                        }
                        else
                        {
                            CliConsole.Warn($"project exited with code {exitCode}.");
                        }
                        break;
                    case CliErrorEvent err:
                        if (json) CliJson.WriteEvent(new ErrorJsonEvent(err.Message));
                        else CliConsole.Error(err.Message);
                        // An error event ends the CLI at once with code 1, regardless of any exit
                        // code received earlier.
                        return CliExit.Error;
                }
            }
        }
        finally
        {
            // Disposing the enumerator ends the IPC stream on every exit path, including the early
            // returns for Refuse and error events and cancellation via ct.
            if (stream is not null) await stream.DisposeAsync();
        }

        // If the stream ends without a CliSessionExitedEvent (and was not cancelled), this is a
        // runtime failure and returns 1.
        if (!ended && !ct.IsCancellationRequested) return CliExit.Error;
        return exitCode;
    }

    /// <summary>
    /// Prints a one-line warning that the project is already running, with the session id, where it
    /// was launched from and how long it has been up.
    /// </summary>
    private static void PrintAlreadyRunningBanner(CliAlreadyRunningEvent evt)
    {
        var launched = evt.LaunchSourceLabel switch
        {
            "gui" => "launched from the app",
            "cli" => "launched from another terminal",
            _ => $"launched from {evt.LaunchSourceLabel}",
        };

        // Uptime as a single value with a unit; the precise start time goes to the JSON event.
        var durationMs = (long)(DateTimeOffset.UtcNow - evt.StartedAt).TotalMilliseconds;
        var uptime = FormatUptime(durationMs);

        CliConsole.Warn(
            $"'{evt.ProjectName}' is already running (session {Shorten(evt.SessionId)}, {launched}, up {uptime}).");
    }

    /// <summary>"850 ms" / "12.4 s" / "3.4 m" / "1.5 h" — single value + suffix, one decimal place above a second.</summary>
    private static string FormatUptime(long ms)
    {
        if (ms < 1000) return $"{ms} ms";
        // Example: 12_400 ms gives "12.4 s"; 59_999 ms rounds to "60.0 s" because F1 rounds.
        if (ms < 60_000) return $"{ms / 1000.0:F1} s";
        if (ms < 3_600_000) return $"{ms / 60_000.0:F1} m";
        // Hours are the largest unit, so 90_000_000 ms prints as "25.0 h".
        return $"{ms / 3_600_000.0:F1} h";
    }

    /// <summary>
    /// Prompt the user to attach or exit: an empty line or anything not starting with n/N → attach,
    /// n / N → exit. Stdin is checked for redirection BEFORE we get here (callers short-circuit on it)
    /// so this never hangs in a non-TTY context.
    /// </summary>
    private static bool PromptForAttach()
    {
        Console.Error.Write("Tail output? [Y/n]: ");
        var answer = Console.In.ReadLine();
        // A null answer (stdin closed) also means attach.
        if (string.IsNullOrWhiteSpace(answer)) return true;
        // Only the first non-blank character counts: "no", "N", "nope" refuse; "yes", "x" attach.
        return char.ToLowerInvariant(answer.Trim()[0]) != 'n';
    }

    /// <summary>
    /// Parses the start arguments; returns false with an error message on unknown flags or
    /// conflicting values.
    ///
    /// Accepted:
    ///   dallazo start --name sacred                — project name
    ///   dallazo start --cmd "npm run dev"          — ad-hoc command (combined with --name optional)
    ///   dallazo start "npm run dev"                — bare command for ad-hoc run in cwd
    ///   dallazo start --attach                     — on AlreadyRunning, tail without prompting
    ///   dallazo start --no-attach                  — on AlreadyRunning, exit without prompting
    ///   --json                                   — switch stdout/stderr to JSON Lines
    /// Rejected: unknown flags, attach+no-attach combos, multiple positional args.
    /// </summary>
    private static bool TryParseArgs(string[] args, out string? name, out string? command, out bool json, out AttachMode attachMode, out string? error)
    {
        name = null;
        command = null;
        json = false;
        attachMode = AttachMode.Prompt;
        error = null;

        string? positional = null;
        string? cmdFlag = null;
        var attach = false;
        var noAttach = false;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg == "--json") { json = true; continue; }
            if (arg == "--attach") { attach = true; continue; }
            if (arg == "--no-attach") { noAttach = true; continue; }
            if (TryConsumeOption(args, ref i, "--name", out var n)) { name = n; continue; }
            if (TryConsumeOption(args, ref i, "--cmd", out var c)) { cmdFlag = c; continue; }
            // Option checks run before this, so "-" prefixed values are only accepted as the value
            // of --name or --cmd, e.g. `--cmd -x`.
            if (arg.StartsWith("-", StringComparison.Ordinal))
            {
                error = $"unknown flag '{arg}'. Run `dallazo help` for usage.";
                return false;
            }
            if (positional is null)
            {
                positional = arg;
            }
            else
            {
                // Multiple positionals — force the user to quote the command instead of silently
                // joining tokens.
                error = $"too many arguments. Quote the launch command: dallazo start \"{positional} {arg}\"";
                return false;
            }
        }

        if (positional is not null && cmdFlag is not null)
        {
            error = "specify the launch command once: either as a positional argument OR via --cmd, not both.";
            return false;
        }

        if (attach && noAttach)
        {
            error = "--attach and --no-attach are mutually exclusive.";
            return false;
        }
        // Flags override the interactive default; with neither flag the mode stays Prompt.
        if (attach) attachMode = AttachMode.ForceAttach;
        else if (noAttach) attachMode = AttachMode.Refuse;

        // At most one of these is non-null after the check above.
        command = positional ?? cmdFlag;
        return true;
    }

    /// <summary>
    /// Three-way resolution of the AlreadyRunning prompt. <see cref="Prompt"/> is the default and
    /// reads from stdin; the others are explicit overrides via the --attach / --no-attach flags so
    /// scripts can opt out of the interactive prompt without having to detect a TTY first.
    /// </summary>
    private enum AttachMode
    {
        /// <summary>Default. Prompt the user on stderr; auto-Refuse if stdin is redirected.</summary>
        Prompt,
        /// <summary>`--attach` — tail the existing session without prompting.</summary>
        ForceAttach,
        /// <summary>`--no-attach` — exit immediately. Still prints the banner unless --json.</summary>
        Refuse,
    }

    /// <summary>Returns true iff `args[i]` is the option key (consuming the next arg as value) or `key=value` form.</summary>
    private static bool TryConsumeOption(string[] args, ref int i, string flag, out string? value)
    {
        var arg = args[i];
        if (arg == flag)
        {
            // A trailing "--name" or "--cmd" with no value falls through here, so the caller then
            // rejects it as an unknown flag because it starts with "-".
            if (i + 1 >= args.Length) { value = null; return false; }
            value = args[++i];
            return true;
        }
        if (arg.StartsWith(flag + "=", StringComparison.Ordinal))
        {
            value = arg[(flag.Length + 1)..];
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Display only: the first 8 characters identify the session in banners and status lines;
    /// shorter ids pass through unchanged.
    /// </summary>
    private static string Shorten(string sessionId) =>
        sessionId.Length <= 8 ? sessionId : sessionId[..8];
}
