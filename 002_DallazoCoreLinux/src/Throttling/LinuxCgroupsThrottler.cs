using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Throttling;

/// <summary>
/// Caps sessions through their cgroup v2 leaf: <c>memory.max</c> for memory and <c>cpu.max</c>
/// for cores. Sessions that got no cgroup (see <see cref="CgroupHandle.TryCreate"/>) run
/// unthrottled. A registration is cleared, and its leaf removed, once its last process exits.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxCgroupsThrottler : IThrottlingService
{
    /// <summary>cpu.max period in microseconds; the quota is this times the core count.</summary>
    private const int CpuPeriodMicros = 100_000;
    private static readonly TimeSpan ExitPollInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger<LinuxCgroupsThrottler> _logger;
    private readonly ConcurrentDictionary<Guid, CgroupHandle> _cgroups = new();

    public LinuxCgroupsThrottler(ILogger<LinuxCgroupsThrottler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Tracks a session's leaf after its root process was written into it. A second registration
    /// for the same session replaces and removes the first.
    /// </summary>
    public void Register(Guid sessionId, CgroupHandle cgroup)
    {
        ArgumentNullException.ThrowIfNull(cgroup);
        _cgroups.AddOrUpdate(sessionId, cgroup, (_, old) =>
        {
            old.Dispose();
            return cgroup;
        });
        _ = Task.Run(() => ReleaseWhenEmptyAsync(sessionId, cgroup));
    }

    /// <summary>Pids in the session's cgroup; empty when the session has none.</summary>
    public IReadOnlyList<int> EnumerateCgroupPids(Guid sessionId)
        => _cgroups.TryGetValue(sessionId, out var cgroup) ? cgroup.ReadPids() : [];

    public Task ApplyAsync(IProcessSession session, ThrottlingProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(profile);
        if (!_cgroups.TryGetValue(session.Id, out var cgroup))
        {
            _logger.LogInformation("No cgroup for session {SessionId}; profile {Profile} not applied.", session.Id, profile.Name);
            return Task.CompletedTask;
        }

        // Null values write "max", so Unlimited lifts both caps.
        var memory = profile.MemoryBytes is long bytes ? bytes.ToString(CultureInfo.InvariantCulture) : "max";
        var cpu = profile.CpuCores is int cores
            ? (cores * CpuPeriodMicros).ToString(CultureInfo.InvariantCulture) + " " + CpuPeriodMicros.ToString(CultureInfo.InvariantCulture)
            : "max " + CpuPeriodMicros.ToString(CultureInfo.InvariantCulture);
        TryWrite(cgroup, "memory.max", memory);
        TryWrite(cgroup, "cpu.max", cpu);
        _logger.LogInformation("Applied {Profile} to session {SessionId}: memory.max={Memory}, cpu.max={Cpu}.", profile.Name, session.Id, memory, cpu);
        return Task.CompletedTask;
    }

    /// <summary>Lifts both caps; the session stays in its cgroup.</summary>
    public Task ClearAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (_cgroups.TryGetValue(session.Id, out var cgroup))
        {
            TryWrite(cgroup, "memory.max", "max");
            TryWrite(cgroup, "cpu.max", "max " + CpuPeriodMicros.ToString(CultureInfo.InvariantCulture));
        }
        return Task.CompletedTask;
    }

    private async Task ReleaseWhenEmptyAsync(Guid sessionId, CgroupHandle cgroup)
    {
        while (cgroup.IsPopulated())
        {
            await Task.Delay(ExitPollInterval).ConfigureAwait(false);
        }
        // Only the registration this watcher belongs to is removed; a newer one stays.
        if (_cgroups.TryRemove(new KeyValuePair<Guid, CgroupHandle>(sessionId, cgroup)))
        {
            cgroup.Dispose();
            _logger.LogDebug("Session {SessionId} ended; removed its cgroup.", sessionId);
        }
    }

    private void TryWrite(CgroupHandle cgroup, string file, string value)
    {
        try
        {
            cgroup.Write(file, value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write {File}={Value} for session {SessionId}.", file, value, cgroup.SessionId);
        }
    }
}
