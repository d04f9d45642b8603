using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;
using static Dallazo.Core.Windows.Interop.Kernel32;

namespace Dallazo.Core.Windows.Throttling;

/// <summary>
/// Windows implementation of <see cref="IThrottlingService"/> over Job objects. The launcher
/// registers each session's job here; a profile's memory cap becomes the job's commit limit
/// (JOB_OBJECT_LIMIT_JOB_MEMORY) and its core count a hard CPU-rate cap of that share of the
/// machine. The same jobs give the sampler the session's pids and its I/O counters.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsJobObjectThrottler : IThrottlingService, IDisposable
{
    /// <summary>Cumulative bytes the job's processes have read and written, exited ones included.</summary>
    public readonly record struct JobIoCounters(ulong TotalReadBytes, ulong TotalWriteBytes);

    private readonly ILogger<WindowsJobObjectThrottler> _logger;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, JobObjectHandle> _jobs = new();
    private readonly int _cpuCount = Environment.ProcessorCount;

    public WindowsJobObjectThrottler(ILogger<WindowsJobObjectThrottler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Takes ownership of <paramref name="job"/> for the session; a job registered earlier for the
    /// same session is closed.
    /// </summary>
    internal void Register(Guid sessionId, JobObjectHandle job)
    {
        ArgumentNullException.ThrowIfNull(job);
        JobObjectHandle? previous;
        lock (_gate)
        {
            _jobs.TryGetValue(sessionId, out previous);
            _jobs[sessionId] = job;
        }

        if (previous is not null && !ReferenceEquals(previous, job))
        {
            previous.Dispose();
        }
    }

    /// <summary>
    /// Failures (no job for the session, a limit the OS refuses) fault the returned task rather
    /// than throwing, since the launcher starts this without awaiting it.
    /// </summary>
    public Task ApplyAsync(IProcessSession session, ThrottlingProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(profile);
        try
        {
            var job = Find(session.Id)
                ?? throw new InvalidOperationException($"No job object registered for session {session.Id}");
            SetMemoryLimit(job, profile.MemoryBytes is > 0 ? profile.MemoryBytes : null);
            SetCpuRate(job, profile.CpuCores is > 0 ? profile.CpuCores : null);
            _logger.LogInformation("Applied {Profile} to session {SessionId}", profile.Name, session.Id);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Applying {Profile} to session {SessionId} failed", profile.Name, session.Id);
            return Task.FromException(ex);
        }
    }

    public Task ClearAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        try
        {
            // A session without a job has no limits to clear.
            if (Find(session.Id) is { } job)
            {
                SetMemoryLimit(job, null);
                SetCpuRate(job, null);
            }

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    /// <summary>
    /// The pids now in the session's job; empty when the session has no job or the query fails.
    /// </summary>
    internal IReadOnlyList<int> EnumerateJobPids(Guid sessionId)
    {
        if (Find(sessionId) is not { } job)
        {
            return Array.Empty<int>();
        }

        var headerSize = Marshal.SizeOf<JOBOBJECT_BASIC_PROCESS_ID_LIST_HEADER>();
        var capacity = 64;
        while (true)
        {
            var size = headerSize + capacity * IntPtr.Size;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var ok = QueryInformationJobObject(job, JobObjectBasicProcessIdList, buffer, (uint)size, out _);
                var error = ok ? 0 : Marshal.GetLastWin32Error();
                var header = Marshal.PtrToStructure<JOBOBJECT_BASIC_PROCESS_ID_LIST_HEADER>(buffer);
                // The job grew past the buffer: retry with room for what it reported, plus slack
                // for children spawned in between.
                if (error == ERROR_MORE_DATA || (ok && header.NumberOfProcessIdsInList < header.NumberOfAssignedProcesses))
                {
                    capacity = (int)header.NumberOfAssignedProcesses + 16;
                    continue;
                }

                if (!ok)
                {
                    _logger.LogTrace("Job pid query failed for session {SessionId}: error {Error}", sessionId, error);
                    return Array.Empty<int>();
                }

                var pids = new int[header.NumberOfProcessIdsInList];
                for (var i = 0; i < pids.Length; i++)
                {
                    pids[i] = (int)Marshal.ReadIntPtr(buffer, headerSize + i * IntPtr.Size);
                }

                return pids;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// The job's cumulative I/O transfer counters; null when the session has no job or the query fails.
    /// </summary>
    internal JobIoCounters? QueryIoCounters(Guid sessionId)
    {
        if (Find(sessionId) is not { } job)
        {
            return null;
        }

        var info = Query<JOBOBJECT_BASIC_AND_IO_ACCOUNTING_INFORMATION>(job, JobObjectBasicAndIoAccountingInformation);
        return info is { } accounting
            ? new JobIoCounters(accounting.IoInfo.ReadTransferCount, accounting.IoInfo.WriteTransferCount)
            : null;
    }

    public void Dispose()
    {
        List<JobObjectHandle> jobs;
        lock (_gate)
        {
            jobs = _jobs.Values.ToList();
            _jobs.Clear();
        }

        foreach (var job in jobs)
        {
            job.Dispose();
        }
    }

    private JobObjectHandle? Find(Guid sessionId)
    {
        lock (_gate)
        {
            return _jobs.TryGetValue(sessionId, out var job) ? job : null;
        }
    }

    /// <summary>Sets or (null) removes the job-wide committed-memory limit.</summary>
    private static void SetMemoryLimit(JobObjectHandle job, long? bytes)
    {
        var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        if (bytes is { } limit)
        {
            info.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_JOB_MEMORY;
            info.JobMemoryLimit = (nuint)limit;
        }

        Set(job, JobObjectExtendedLimitInformation, info);
    }

    /// <summary>
    /// Sets or (null) removes a hard CPU cap of <paramref name="cores"/> logical processors' worth;
    /// a count at or above the machine's is no cap.
    /// </summary>
    private void SetCpuRate(JobObjectHandle job, int? cores)
    {
        var info = new JOBOBJECT_CPU_RATE_CONTROL_INFORMATION();
        if (cores is { } count && count < _cpuCount)
        {
            // CpuRate is in 1/100 of a percent of the whole machine, e.g. 2 of 8 cores is 2500.
            info.ControlFlags = JOB_OBJECT_CPU_RATE_CONTROL_ENABLE | JOB_OBJECT_CPU_RATE_CONTROL_HARD_CAP;
            info.CpuRate = (uint)(count * 10_000 / _cpuCount);
        }

        Set(job, JobObjectCpuRateControlInformation, info);
    }

    private static void Set<T>(JobObjectHandle job, int infoClass, T info) where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(info, buffer, false);
            if (!SetInformationJobObject(job, infoClass, buffer, (uint)size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetInformationJobObject failed");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static T? Query<T>(JobObjectHandle job, int infoClass) where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            return QueryInformationJobObject(job, infoClass, buffer, (uint)size, out _)
                ? Marshal.PtrToStructure<T>(buffer)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
