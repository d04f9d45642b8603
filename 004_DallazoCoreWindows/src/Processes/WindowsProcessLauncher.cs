/*
 * Builds a ProcessStartInfo from a LaunchRequest with all three standard streams redirected, UTF-8
 * output decoding, colour-forcing environment variables, caller overrides and a PATH prefix, then
 * starts the process. The new process goes into a fresh Job object, and if that assignment throws,
 * the job and the whole process tree are torn down before the exception is rethrown. On success a
 * session wrapping the process and a new LogChannel is created, the job is registered with the
 * throttler under the session's id, and a throttle is applied only when the request carries one.
 * The returned task is already completed.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;
using Dallazo.Core.Processes;
using Dallazo.Core.Windows.Throttling;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Windows.Processes;

/// <summary>
/// Starts a project's process with redirected streams, places it in a Job object, and hands its output
/// to a bounded log channel owned by the session.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessLauncher : IProcessLauncher
{
    private readonly ILogger<WindowsProcessLauncher> _logger;
    private readonly WindowsJobObjectThrottler _throttler;

    public WindowsProcessLauncher(ILogger<WindowsProcessLauncher> logger, IThrottlingService throttler)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Only a WindowsJobObjectThrottler is accepted because the launcher hands it the Job
        // handle through Register; any other IThrottlingService, or null, throws
        // ArgumentException.
        _throttler = throttler as WindowsJobObjectThrottler ?? throw new ArgumentException("Windows launcher requires WindowsJobObjectThrottler", nameof(throttler));
    }

    public Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var startInfo = new ProcessStartInfo
        {
            FileName = request.Executable,
            WorkingDirectory = request.WorkingDirectory ?? string.Empty,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes each argument as a separate item, so the runtime does the quoting
        // instead of the caller building one command line.
        foreach (var arg in request.Arguments) startInfo.ArgumentList.Add(arg);
        // Force ANSI color through the pipe, since tools treat a redirected console as "no color".
        startInfo.Environment["FORCE_COLOR"] = "1";
        startInfo.Environment["CLICOLOR_FORCE"] = "1";
        startInfo.Environment["TERM"] = "xterm-256color";
        startInfo.Environment["PY_COLORS"] = "1";
        startInfo.Environment["NPM_CONFIG_COLOR"] = "always";
        // Overrides run after the colour defaults, so they can replace them, and a null value
        // removes a variable, including one of those defaults.
        if (request.EnvironmentOverrides is not null)
        {
            foreach (var pair in request.EnvironmentOverrides)
            {
                if (pair.Value is null) startInfo.Environment.Remove(pair.Key);
                else startInfo.Environment[pair.Key] = pair.Value;
            }
        }
        // This runs after the overrides, so it sees any PATH value they set.
        LaunchEnvironment.PrependToPath(startInfo.Environment, request.PathPrepend);

        var process = new Process { StartInfo = startInfo };
        // The Job is created only after a successful start, because assignment needs the live
        // process handle.
        if (!process.Start()) throw new InvalidOperationException("Failed to start " + request.Executable);

        // A failed Job assignment aborts the launch rather than leaving an unthrottled process behind.
        var job = JobObjectHandle.Create();
        try
        {
            job.Assign(process.Handle);
        }
        catch
        {
            job.Dispose();
            // The whole tree is killed in case the process already started children; a failure to
            // kill is swallowed so the original assignment exception is the one rethrown.
            try { process.Kill(entireProcessTree: true); } catch { /* already exited */ }
            process.Dispose();
            throw;
        }

        var log = new LogChannel();
        var session = new WindowsProcessSession(request, process, log);
        // The job is registered under the session's id before any throttle is applied to that
        // session.
        _throttler.Register(session.Id, job);

        // Only an explicit throttling request applies the runtime throttle.
        if (request.Throttling is { } explicitThrottle)
        {
            _throttler.ApplyAsync(session, explicitThrottle, cancellationToken);
        }

        _logger.LogInformation("Launched {Exe} as PID {Pid}, session {SessionId}", request.Executable, process.Id, session.Id);
        return Task.FromResult<IProcessSession>(session);
    }
}
