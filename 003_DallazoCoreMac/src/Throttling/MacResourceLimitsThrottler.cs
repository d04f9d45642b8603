using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.Mac.Processes;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Throttling;

/// <summary>
/// macOS has no cgroups or job objects, so limits are what can be set on the processes
/// themselves: the memory cap is the launcher's <c>ulimit -v</c>, fixed when the command starts
/// (see <see cref="SessionResourceLimits"/>), and a CPU core count below the machine's lowers the
/// root process's scheduling priority. Apply records both and warns when the profile asks for a
/// memory cap other than the one in force. A registration is dropped once its root process exits.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacResourceLimitsThrottler : IThrottlingService
{
    private const long MinimumUlimitBytes = 64L * 1024 * 1024;
    private static readonly TimeSpan ExitPollInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger<MacResourceLimitsThrottler> _logger;
    private readonly ConcurrentDictionary<Guid, SessionResourceLimits> _sessions = new();

    public MacResourceLimitsThrottler(ILogger<MacResourceLimitsThrottler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Tracks a session; a second registration for the same session replaces the first.</summary>
    public void Register(Guid sessionId, SessionResourceLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        _sessions[sessionId] = limits;
        _ = Task.Run(() => ReleaseWhenExitedAsync(sessionId, limits));
    }

    /// <summary>The registered root pid of a session; null when the session is not (or no longer) registered.</summary>
    public int? RootPidOf(Guid sessionId)
        => _sessions.TryGetValue(sessionId, out var limits) ? limits.RootPid : null;

    public Task ApplyAsync(IProcessSession session, ThrottlingProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(profile);
        if (!_sessions.TryGetValue(session.Id, out var limits))
        {
            _logger.LogInformation("Session {SessionId} is not registered; profile {Profile} not applied.", session.Id, profile.Name);
            return Task.CompletedTask;
        }

        // The ulimit is inherited at exec time and can't be raised or lowered from outside, so a
        // different memory value only takes effect on the next launch.
        var enforced = limits.MemoryEnforcedByUlimit ? limits.MemoryBytesRequested : null;
        // The launcher raises requests below 64 MiB to 64 MiB; the same is done here so an
        // unchanged profile compares equal.
        long? wanted = profile.MemoryBytes is > 0 ? Math.Max(profile.MemoryBytes.Value, MinimumUlimitBytes) : null;
        if (wanted != enforced)
        {
            _logger.LogWarning("Session {SessionId} keeps its launch memory cap ({Cap}); {Requested} applies from the next launch.",
                session.Id, enforced?.ToString(CultureInfo.InvariantCulture) ?? "none", wanted?.ToString(CultureInfo.InvariantCulture) ?? "none");
        }

        // Fewer cores than the machine has is read as "yield to other work".
        var priority = profile.CpuCores is int cores && cores < Environment.ProcessorCount
            ? ProcessPriorityClass.BelowNormal
            : ProcessPriorityClass.Normal;
        SetPriority(session, priority);
        _logger.LogInformation("Applied {Profile} to session {SessionId}: priority {Priority}, memory cap {Cap}.",
            profile.Name, session.Id, priority, enforced?.ToString(CultureInfo.InvariantCulture) ?? "none");
        return Task.CompletedTask;
    }

    /// <summary>Restores normal priority; a launch-time memory cap stays with the process.</summary>
    public Task ClearAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (_sessions.ContainsKey(session.Id))
        {
            SetPriority(session, ProcessPriorityClass.Normal);
        }
        return Task.CompletedTask;
    }

    private void SetPriority(IProcessSession session, ProcessPriorityClass priority)
    {
        // Only sessions this backend launched expose their Process; others keep their priority.
        if (session is not MacProcessSession mac)
        {
            _logger.LogDebug("Session {SessionId} is not a macOS process session; priority left as is.", session.Id);
            return;
        }
        try
        {
            if (!mac.UnderlyingProcess.HasExited)
            {
                mac.UnderlyingProcess.PriorityClass = priority;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to set priority {Priority} for session {SessionId}.", priority, session.Id);
        }
    }

    private async Task ReleaseWhenExitedAsync(Guid sessionId, SessionResourceLimits limits)
    {
        // kill(pid, 0) sends nothing; it only succeeds while the process exists.
        while (LibcNative.Kill(limits.RootPid, 0) == 0)
        {
            await Task.Delay(ExitPollInterval).ConfigureAwait(false);
        }
        // Only the registration this watcher belongs to is removed; a newer one stays.
        if (_sessions.TryRemove(new KeyValuePair<Guid, SessionResourceLimits>(sessionId, limits)))
        {
            _logger.LogDebug("Session {SessionId} ended; registration dropped.", sessionId);
        }
    }
}
