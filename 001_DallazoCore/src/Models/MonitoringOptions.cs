/*
 * Mutable settings whose defaults sample once per second, keep a history capacity of 600, and
 * track both children and disk I/O.
 */
namespace Dallazo.Core.Models;

public sealed class MonitoringOptions
{
    public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(1);
    public int HistoryCapacity { get; set; } = 600;
    public bool TrackChildren { get; set; } = true;
    public bool TrackDiskIo { get; set; } = true;
}
