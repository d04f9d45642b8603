using System.Runtime.InteropServices;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.SystemInfo;

/// <summary>
/// The portable part of <see cref="ISystemInfoProvider"/>: OS description, architecture, host
/// name, uptime, logical processors, fixed disks and the capture time. Platform providers add the
/// rest in <see cref="Enrich"/>.
/// </summary>
public abstract class SystemInfoProviderBase : ISystemInfoProvider
{
    private readonly ISystemClock _clock;

    protected SystemInfoProviderBase(ISystemClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Runs off the caller's thread, because providers read files and start tools.
    /// </summary>
    public Task<SystemInfoSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Enrich(CaptureBase(), cancellationToken), cancellationToken);

    /// <summary>
    /// Returns the snapshot with the platform's own readings added; the base returns it unchanged.
    /// </summary>
    protected virtual SystemInfoSnapshot Enrich(SystemInfoSnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot;

    /// <summary>
    /// Runs one reading and returns <paramref name="fallback"/> if it throws, so one unreadable
    /// source never fails the whole snapshot.
    /// </summary>
    protected static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }

    private SystemInfoSnapshot CaptureBase() => new()
    {
        OsDescription = RuntimeInformation.OSDescription,
        Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        HostName = Safe(() => Environment.MachineName, string.Empty),
        Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
        LogicalProcessors = Environment.ProcessorCount,
        Disks = Safe(ReadDisks, Array.Empty<DiskInfo>()),
        CapturedAt = _clock.UtcNow,
    };

    /// <summary>
    /// Fixed, ready drives only. Name is the drive's root (a mount path on Unix, "C:\" on
    /// Windows); Model is left empty for the platform to fill.
    /// </summary>
    private static IReadOnlyList<DiskInfo> ReadDisks() => DriveInfo.GetDrives()
        .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
        .Select(d => new DiskInfo(d.Name, string.Empty, d.TotalSize, d.TotalFreeSpace, IsSolidState: null)
        {
            FileSystem = d.DriveFormat,
        })
        .ToList();
}
