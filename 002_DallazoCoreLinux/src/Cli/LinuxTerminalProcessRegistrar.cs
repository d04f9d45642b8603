/*
 * Tries to move a newly started shell process into a per-session cgroup and hand that cgroup to
 * the cgroups throttler. Any failure, whether no cgroup could be created or the move or
 * registration threw, is logged and the shell keeps running unattached. The constructor accepts
 * the general throttling interface but rejects any implementation other than
 * LinuxCgroupsThrottler. AttachAsync does its work synchronously and returns an already completed
 * task.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Throttling;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Dallazo.Core.Linux.Cli;

/// <summary>
/// Moves the spawned shell into a per-session cgroup v2 leaf. When cgroups
/// aren't available the shell just runs unsupervised.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxTerminalProcessRegistrar : ITerminalProcessRegistrar
{
    private readonly LinuxCgroupsThrottler _throttler;
    private readonly ILogger<LinuxTerminalProcessRegistrar> _logger;

    public LinuxTerminalProcessRegistrar(
        IThrottlingService throttler,
        ILogger<LinuxTerminalProcessRegistrar> logger)
    {
        // A null throttler or one of another type fails here with ArgumentException rather than
        // ArgumentNullException.
        _throttler = throttler as LinuxCgroupsThrottler
            ?? throw new ArgumentException("Linux terminal registrar requires LinuxCgroupsThrottler", nameof(throttler));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task AttachAsync(System.Guid sessionId, int rootPid, CancellationToken cancellationToken = default)
    {
        var cgroup = CgroupHandle.TryCreate(sessionId);
        if (cgroup is null)
        {
            _logger.LogInformation(
                "cgroups v2 unavailable or not writable for shell session {SessionId} — running without container monitoring.",
                sessionId);
            return Task.CompletedTask;
        }
        try
        {
            // Writing the pid to cgroup.procs moves that process into the cgroup; registration
            // runs only after this write succeeds.
            cgroup.Write("cgroup.procs", rootPid.ToString(CultureInfo.InvariantCulture));
            _throttler.Register(sessionId, cgroup);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to attach pid {Pid} to cgroup for shell session {SessionId}; running without container monitoring.",
                rootPid, sessionId);
            // The handle is disposed on any failure from the write or registration; on success it
            // is not disposed here because the throttler has been given it.
            cgroup.Dispose();
        }
        return Task.CompletedTask;
    }
}
