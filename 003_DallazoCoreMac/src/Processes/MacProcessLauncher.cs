using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Logging;
using Dallazo.Core.Mac.Throttling;
using Dallazo.Core.Models;
using Dallazo.Core.Processes;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Processes;

/// <summary>
/// macOS implementation of <see cref="IProcessLauncher"/>. The macOS-interesting detail is
/// <see cref="LaunchRequest"/> argument serialisation: we use
/// <see cref="ProcessStartInfo.ArgumentList"/> (which does platform-correct quoting through
/// the .NET runtime) instead of handing Unix Process a single pre-joined string, and we
/// set environment variables via the per-session dictionary instead of mutating the shared
/// process environment. Both avoid classic cross-shell escaping bugs.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacProcessLauncher : IProcessLauncher
{
    private readonly ILogger<MacProcessLauncher> _logger;
    private readonly MacResourceLimitsThrottler _throttler;

    public MacProcessLauncher(ILogger<MacProcessLauncher> logger, IThrottlingService throttler)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Only the concrete macOS throttler has Register, which is needed below. Any other
        // IThrottlingService fails at construction.
        _throttler = (throttler as MacResourceLimitsThrottler)
            ?? throw new ArgumentException("macOS launcher requires MacResourceLimitsThrottler", nameof(throttler));
    }

    public Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var startInfo = new ProcessStartInfo
        {
            WorkingDirectory = request.WorkingDirectory ?? string.Empty,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        // Soft per-session memory cap via ulimit + exec, run through /bin/sh -c with an inline ulimit.
        var memoryRequested = request.Throttling?.MemoryBytes is > 0;
        // Requests below 64 MiB are raised to 64 MiB. For example, 10 MB becomes 67108864 bytes,
        // which is a capKb of 65536.
        var memoryCapBytes = memoryRequested ? Math.Max(request.Throttling!.MemoryBytes!.Value, 64L * 1024 * 1024) : 0L;

        if (memoryRequested)
        {
            // ulimit -v takes KiB, so 512 MiB (536870912 bytes) becomes 524288.
            var capKb = (memoryCapBytes / 1024).ToString(CultureInfo.InvariantCulture);
            var quotedExe = QuoteForShell(request.Executable);
            var quotedJoinedArgs = string.Join(' ', request.Arguments.Select(QuoteForShell));
            // exec replaces the shell with the target, so the PID recorded below and the tree kill
            // refer to the command itself, not to a leftover sh.
            var wrappedCommand = quotedJoinedArgs.Length == 0
                ? $"ulimit -v {capKb}; exec {quotedExe}"
                : $"ulimit -v {capKb}; exec {quotedExe} {quotedJoinedArgs}";

            // Here every argument must pass through QuoteForShell. In the else branch,
            // ArgumentList passes arguments unquoted and unparsed.
            startInfo.FileName = "/bin/sh";
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(wrappedCommand);
        }
        else
        {
            startInfo.FileName = request.Executable;
            foreach (var arg in request.Arguments)
            {
                startInfo.ArgumentList.Add(arg);
            }
        }

        // Global color forcing applied to every spawn. The user shell inside
        // the terminal emulator already exports TERM/COLORTERM/CLICOLOR via user rc, but packaged
        // CLIs spawned through Process.Start don't source that — without these they'd see TERM=dumb
        // and suppress color.
        startInfo.Environment["FORCE_COLOR"] = "1";
        // These defaults are set before the overrides, so a request can change or remove any of
        // them.
        startInfo.Environment["CLICOLOR_FORCE"] = "1";
        startInfo.Environment["TERM"] = "xterm-256color";
        startInfo.Environment["PY_COLORS"] = "1";
        startInfo.Environment["NPM_CONFIG_COLOR"] = "always";

        if (request.EnvironmentOverrides is not null)
        {
            foreach (var (key, value) in request.EnvironmentOverrides)
            {
                if (value is null)
                {
                    // A null override removes the variable entirely, even one inherited or one
                    // forced above.
                    startInfo.Environment.Remove(key);
                }
                else
                {
                    startInfo.Environment[key] = value;
                }
            }
        }

        // PATH prepend comes after any user override so the IDE-resolved tool
        // directories still win against a user-defined PATH replacement.
        LaunchEnvironment.PrependToPath(startInfo.Environment, request.PathPrepend);

        var process = new Process { StartInfo = startInfo };
        // Start can return false without throwing. That is turned into an exception so callers
        // never get a session with no process.
        if (!process.Start())
        {
            throw new InvalidOperationException($"Failed to start {request.Executable}");
        }

        var logChannel = new LogChannel();
        var session = new MacProcessSession(request, process, logChannel);

        // Register limits BEFORE any ApplyAsync so a concurrent Teardown can't miss the session.
        var limits = new SessionResourceLimits(session.Id, process.Id)
        {
            MemoryEnforcedByUlimit = memoryRequested,
            MemoryBytesRequested = memoryRequested ? memoryCapBytes : null,
        };
        // Registration happens synchronously, before the fire-and-forget Apply, so the session is
        // known to the throttler by the time LaunchAsync returns.
        _throttler.Register(session.Id, limits);

        // Still call Apply so the caller's CpuPriority hint + stale-value warnings are recorded.
        var throttling = request.Throttling;
        if (throttling is not null)
        {
            // Not awaited. Launch does not wait for throttling, and failures there do not fail the
            // launch.
            _ = _throttler.ApplyAsync(session, throttling, cancellationToken);
        }

        // Uses the same single-quote escaping as QuoteForShell, so the logged line can be pasted
        // into a shell.
        var logArgs = request.Arguments.Count == 0
            ? string.Empty
            : " " + string.Join(' ', request.Arguments.Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        _logger.LogInformation(
            "Launched {Exe}{Args} as PID {Pid}, session {SessionId}",
            request.Executable,
            logArgs,
            process.Id,
            session.Id);

        // Fail-fast detector: if the child exits within the first few seconds
        // AND with a non-zero exit code, log a warning with the session id
        // so users immediately see the cause in our log stream
        // instead of silently losing the session.
        var launchStart = DateTimeOffset.UtcNow;
        // Runs detached. If the process outlives 5 s, the cancellation ends the watch without
        // logging anything.
        _ = Task.Run(async () =>
        {
            try
            {
                using var earlyExitWatch = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await session.WaitForExitAsync(earlyExitWatch.Token).ConfigureAwait(false);

                var elapsedMs = (int)(DateTimeOffset.UtcNow - launchStart).TotalMilliseconds;
                // ExitCode is null when the exit handler faulted, so that case takes the
                // informational branch.
                if (session.ExitCode is { } code && code != 0)
                {
                    _logger.LogWarning(
                        "Session {SessionId} exited after {ElapsedMs}ms with exit code {ExitCode} — likely a launch failure (command not found, bad PATH, or script error). Check the project's Output panel for stderr.",
                        session.Id, elapsedMs, code);
                }
                else
                {
                    _logger.LogInformation(
                        "Session {SessionId} exited after {ElapsedMs}ms with exit code {ExitCode}.",
                        session.Id, elapsedMs, session.ExitCode);
                }
            }
            catch (OperationCanceledException)
            {
                // Session is still running past the 5s window — expected for normal launches.
            }
            catch
            {
                // Ignore — the main logging path already reports the launch.
            }
        });

        return Task.FromResult<IProcessSession>(session);
    }

    /// <summary>Single-quote an argument for /bin/sh. Embedded single quotes are closed out as '\''.</summary>
    private static string QuoteForShell(string s)
    {
        // An empty argument becomes '' so it still counts as one argument instead of vanishing.
        if (string.IsNullOrEmpty(s))
        {
            return "''";
        }

        // For example, it's becomes 'it'\''s'. The quote closes, an escaped quote follows, and the
        // quote reopens.
        return "'" + s.Replace("'", "'\\''") + "'";
    }
}
