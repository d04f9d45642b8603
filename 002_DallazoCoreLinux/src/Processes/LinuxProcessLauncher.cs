/*
 * Starts a child process for a launch request with redirected UTF-8 streams, colour-forcing
 * environment variables and any caller overrides, then wraps it in a LinuxProcessSession. After
 * the start, the launcher asks CgroupHandle for a per-session handle, writes the PID into it and
 * registers it with the cgroups throttler. When no handle is returned or that step throws, the
 * process keeps running unthrottled. A throttling profile is then started in the background, and a
 * second background task logs how the process ended if it exits within five seconds. The returned
 * task is already complete when LaunchAsync returns.
 */
using System.Diagnostics;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Throttling;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;
using Dallazo.Core.Processes;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Processes;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxProcessLauncher : IProcessLauncher
{
    private readonly ILogger<LinuxProcessLauncher> _logger;
    private readonly LinuxCgroupsThrottler _throttler;

    /// <summary>
    /// Only the concrete LinuxCgroupsThrottler is accepted, because its Register method is later
    /// called with a CgroupHandle. Any other IThrottlingService implementation makes construction
    /// throw ArgumentException.
    /// </summary>
    public LinuxProcessLauncher(ILogger<LinuxProcessLauncher> logger, IThrottlingService throttler)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _throttler = throttler as LinuxCgroupsThrottler
                     ?? throw new ArgumentException("Linux launcher requires LinuxCgroupsThrottler", nameof(throttler));
    }

    public Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null working directory becomes an empty string, which ProcessStartInfo treats as the
        // launcher's own current directory. All three standard streams are redirected, so input
        // and output go through the Process stream objects rather than a terminal.
        var startInfo = new ProcessStartInfo
        {
            FileName = request.Executable,
            WorkingDirectory = request.WorkingDirectory ?? string.Empty,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };

        // ArgumentList passes each argument as its own entry, so spaces or quotes inside an
        // argument need no escaping here.
        foreach (var arg in request.Arguments)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // The colour hints are set before the overrides loop, so a request can replace any of them
        // or remove it with a null value.
        startInfo.Environment["FORCE_COLOR"] = "1";
        startInfo.Environment["CLICOLOR_FORCE"] = "1";
        startInfo.Environment["TERM"] = "xterm-256color";
        startInfo.Environment["PY_COLORS"] = "1";
        startInfo.Environment["NPM_CONFIG_COLOR"] = "always";

        if (request.EnvironmentOverrides is not null)
        {
            foreach (var kvp in request.EnvironmentOverrides)
            {
                // A null value deletes the variable from the inherited environment. For example,
                // an override of TERM to null drops TERM entirely instead of setting it to an
                // empty string.
                if (kvp.Value is null)
                {
                    startInfo.Environment.Remove(kvp.Key);
                }
                else
                {
                    startInfo.Environment[kvp.Key] = kvp.Value;
                }
            }
        }

        // This runs after the overrides, so the prepend is applied to whatever PATH the overrides
        // left behind.
        LaunchEnvironment.PrependToPath(startInfo.Environment, request.PathPrepend);

        var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException($"Failed to start {request.Executable}");
        }

        var logChannel = new LogChannel();
        var session = new LinuxProcessSession(request, process, logChannel);

        // A null from TryCreate takes the no-throttling branch below. Writing the PID to
        // cgroup.procs moves the running process into the group. The handle is registered only
        // after that write succeeds; if either step throws, it is disposed here.
        var cgroup = CgroupHandle.TryCreate(session.Id);
        if (cgroup is not null)
        {
            try
            {
                cgroup.Write("cgroup.procs", process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _throttler.Register(session.Id, cgroup);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to attach PID {Pid} to cgroup for session {SessionId}; running without throttling.", process.Id, session.Id);
                cgroup.Dispose();
            }
        }
        else
        {
            _logger.LogInformation("cgroups v2 unavailable or not writable for session {SessionId} — running without throttling.", session.Id);
        }

        // ApplyAsync runs only when the request carries a profile and TryCreate returned a handle.
        // Its task is not awaited, and the caller's token is passed through to it.
        if (request.Throttling is { } profile && cgroup is not null)
        {
            // Fire-and-forget; throttling is applied on a best-effort basis.
            _ = _throttler.ApplyAsync(session, profile, cancellationToken);
        }

        // Builds a shell-style quoted preview that is used only for the log. Each argument is
        // wrapped in single quotes, and an embedded quote becomes '\''. For the arguments "a b"
        // and "it's", the preview is " 'a b' 'it'\''s'". With no arguments the preview is empty,
        // so no trailing space appears.
        var cmdPreview = request.Arguments.Count == 0
            ? string.Empty
            : " " + string.Join(' ', request.Arguments.Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        _logger.LogInformation(
            "Launched {Exe}{Args} as PID {Pid}, session {SessionId}",
            request.Executable,
            cmdPreview,
            process.Id,
            session.Id);

        // Background watchdog: if the process exits within seconds, log it
        // as a launch failure so users see the missing executable / exe
        // missing from PATH message in the Logs panel instead of silently
        // thinking the launch worked.
        var launchStart = DateTimeOffset.UtcNow;
        _ = Task.Run(async () =>
        {
            try
            {
                using var earlyExitWatch = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await session.WaitForExitAsync(earlyExitWatch.Token).ConfigureAwait(false);
                // Elapsed time is measured from just after the launch log line, not from
                // Process.Start.
                var elapsedMs = (int)(DateTimeOffset.UtcNow - launchStart).TotalMilliseconds;
                // A non-zero exit code is logged as a warning. A zero or null exit code is logged
                // at information level.
                if (session.ExitCode is { } exit && exit != 0)
                {
                    _logger.LogWarning(
                        "Session {SessionId} exited after {ElapsedMs}ms with exit code {ExitCode} — likely a launch failure (command not found, bad PATH, or script error). Check the project's Output panel for stderr.",
                        session.Id, elapsedMs, exit);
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
                // 5s passed without exit — process is still running, healthy.
            }
            catch
            {
                // Defensive.
            }
        });

        // The session is returned at once, and neither background task is awaited.
        return Task.FromResult<IProcessSession>(session);
    }
}
