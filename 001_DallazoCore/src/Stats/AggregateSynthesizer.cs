using Dallazo.Core.Models;

namespace Dallazo.Core.Stats;

/// <summary>
/// Rebuilds a session's aggregates from its interval rows, for sessions that recorded intervals
/// but no aggregates. Averages are weighted by each row's sample count, peaks are the highest row
/// peak, p95 CPU is taken over the row averages and byte totals are each row's average rate times
/// its length. Launch figures cannot be recovered and stay null.
/// </summary>
public static class AggregateSynthesizer
{
    /// <summary>Null when there are no rows or the rows hold no samples.</summary>
    public static SessionAggregateStats? Synthesize(List<SessionIntervalSnapshot> rows)
    {
        if (rows.Count == 0) return null;
        var samples = rows.Sum(r => r.SampleCount);
        if (samples <= 0) return null;

        var cpuAverages = rows.Select(r => r.AvgCpuPercent).OfType<double>().ToArray();

        return new SessionAggregateStats(
            SampleCount: samples,
            PeakCpuPercent: Max(rows, r => r.PeakCpuPercent),
            AvgCpuPercent: Avg(rows, r => r.AvgCpuPercent),
            P95CpuPercent: cpuAverages.Length > 0 ? RobustStats.Percentile(cpuAverages, 0.95) : null,
            PeakMemoryBytes: ToLong(Max(rows, r => r.PeakMemoryBytes)),
            AvgMemoryBytes: ToLong(Avg(rows, r => r.AvgMemoryBytes)),
            PeakDiskReadBps: ToLong(Max(rows, r => r.PeakDiskReadBps)),
            PeakDiskWriteBps: ToLong(Max(rows, r => r.PeakDiskWriteBps)),
            TotalDiskReadBytes: Total(rows, r => r.AvgDiskReadBps),
            TotalDiskWriteBytes: Total(rows, r => r.AvgDiskWriteBps),
            PeakNetSentBps: ToLong(Max(rows, r => r.PeakNetSentBps)),
            PeakNetReceivedBps: ToLong(Max(rows, r => r.PeakNetReceivedBps)),
            TotalNetSentBytes: Total(rows, r => r.AvgNetSentBps),
            TotalNetReceivedBytes: Total(rows, r => r.AvgNetReceivedBps),
            AvgCpuCoresUsed: Avg(rows, r => r.AvgCpuCoresUsed),
            PeakCpuCoresUsed: Max(rows, r => r.PeakCpuCoresUsed),
            AvgCpuFrequencyMhz: ToLong(Avg(rows, r => r.AvgCpuFrequencyMhz)),
            PeakCpuFrequencyMhz: ToLong(Max(rows, r => r.PeakCpuFrequencyMhz)),
            PeakGpuPercent: Max(rows, r => r.PeakGpuPercent),
            AvgGpuPercent: Avg(rows, r => r.AvgGpuPercent),
            PeakGpuDedicatedVramBytes: ToLong(Max(rows, r => r.PeakGpuDedicatedVramBytes)),
            AvgGpuDedicatedVramBytes: ToLong(Avg(rows, r => r.AvgGpuDedicatedVramBytes)),
            PeakGpuSharedVramBytes: ToLong(Max(rows, r => r.PeakGpuSharedVramBytes)),
            AvgGpuSharedVramBytes: ToLong(Avg(rows, r => r.AvgGpuSharedVramBytes)));
    }

    // Rows without the metric are skipped; a row with no samples still counts once.
    private static double? Avg(List<SessionIntervalSnapshot> rows, Func<SessionIntervalSnapshot, double?> pick)
    {
        double sum = 0, weight = 0;
        foreach (var r in rows)
        {
            if (pick(r) is not { } v) continue;
            var w = Math.Max(1, r.SampleCount);
            sum += v * w;
            weight += w;
        }
        return weight > 0 ? sum / weight : null;
    }

    private static double? Max(List<SessionIntervalSnapshot> rows, Func<SessionIntervalSnapshot, double?> pick)
    {
        double? max = null;
        foreach (var r in rows)
            if (pick(r) is { } v && (max is null || v > max)) max = v;
        return max;
    }

    private static long? Total(List<SessionIntervalSnapshot> rows, Func<SessionIntervalSnapshot, long?> rate)
    {
        long? total = null;
        foreach (var r in rows)
            if (rate(r) is { } bps) total = (total ?? 0) + bps * Math.Max(0, r.IntervalSeconds);
        return total;
    }

    private static long? ToLong(double? v) => v is { } d ? (long)Math.Round(d) : null;
}
