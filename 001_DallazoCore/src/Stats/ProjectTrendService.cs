/*
 * Loads up to sessionLimit sessions for a project, keeps the scoreable ones, groups them by the
 * UTC hour or day their StartedAt falls in, and reduces each group to a TrendPoint of per-metric
 * medians. A SortedDictionary keyed by bucket start keeps the points in ascending time order
 * without a separate sort. A metric that no session in a bucket reports stays null rather than
 * zero.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// Folds a project's recent sessions into time-bucketed median points so the UI can render
/// trend lines (CPU/memory/network/disk/GPU VRAM). Bucketing is in UTC.
///
/// Sessions that are not scoreable are silently dropped.
/// </summary>
public sealed class ProjectTrendService : IProjectTrendService
{
    private readonly ISessionStore _sessions;

    public ProjectTrendService(ISessionStore sessions)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
    }

    public async Task<ProjectTrend> GetTrendAsync(
        Guid projectId,
        TrendBucket bucket,
        int sessionLimit = 1000,
        CancellationToken cancellationToken = default)
    {
        // Values below 1 are clamped, so 0 or -5 loads a single session.
        if (sessionLimit < 1) sessionLimit = 1;

        var sessions = await _sessions.LoadForProjectAsync(projectId, sessionLimit, cancellationToken)
            .ConfigureAwait(false);

        if (sessions.Count == 0)
            return new ProjectTrend(bucket, Array.Empty<TrendPoint>());

        var scorable = sessions
            .Where(RegressionImpactCalculator.IsScoreable)
            .ToList();

        if (scorable.Count == 0)
            return new ProjectTrend(bucket, Array.Empty<TrendPoint>());

        // Keys compare as instants, so sessions falling in the same UTC hour or day share one
        // list.
        var grouped = new SortedDictionary<DateTimeOffset, List<PersistedSession>>();
        foreach (var s in scorable)
        {
            var key = BucketKey(s, bucket);
            if (!grouped.TryGetValue(key, out var list))
            {
                list = new List<PersistedSession>();
                grouped[key] = list;
            }
            list.Add(s);
        }

        var points = new List<TrendPoint>(grouped.Count);
        foreach (var (bucketStart, sessionsInBucket) in grouped)
        {
            points.Add(BuildPoint(bucketStart, sessionsInBucket));
        }

        return new ProjectTrend(bucket, points);
    }

    private static DateTimeOffset BucketKey(PersistedSession session, TrendBucket bucket)
    {
        // Converting to UTC puts sessions recorded under different offsets into the same bucket;
        // 23:30 at +02:00 is 21:30 UTC and lands in that date's 00:00 UTC daily bucket.
        var utc = session.StartedAt.ToUniversalTime();
        // Any bucket value other than Hourly or Daily keys on the raw StartedAt, so each distinct
        // start instant becomes its own point.
        return bucket switch
        {
            TrendBucket.Hourly => new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero),
            TrendBucket.Daily => new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero),
            _ => session.StartedAt,
        };
    }

    private static TrendPoint BuildPoint(DateTimeOffset bucketStart, IReadOnlyList<PersistedSession> sessions)
    {
        var cpu = new List<double>();
        var mem = new List<double>();
        var net = new List<double>();
        var disk = new List<double>();
        var vram = new List<double>();

        foreach (var s in sessions)
        {
            var agg = s.Aggregates;
            // A session without aggregates still counts in SessionCount but adds no values.
            if (agg is null) continue;

            if (agg.AvgCpuPercent is { } c) cpu.Add(c);
            if (agg.AvgMemoryBytes is { } m) mem.Add(m);
            if (NetBytesPerSec(s) is { } n) net.Add(n);
            if (DiskBytesPerSec(s) is { } d) disk.Add(d);
            if (agg.AvgGpuDedicatedVramBytes is { } v) vram.Add(v);
        }

        // Memory and VRAM medians are cast to long, which drops the fraction: a median of 1500.5
        // becomes 1500.
        return new TrendPoint(
            BucketStart: bucketStart,
            SessionCount: sessions.Count,
            CpuPercent: cpu.Count > 0 ? RobustStats.Median(cpu) : null,
            MemoryBytes: mem.Count > 0 ? (long?)RobustStats.Median(mem) : null,
            NetworkBytesPerSec: net.Count > 0 ? RobustStats.Median(net) : null,
            DiskBytesPerSec: disk.Count > 0 ? RobustStats.Median(disk) : null,
            GpuDedicatedVramBytes: vram.Count > 0 ? (long?)RobustStats.Median(vram) : null);
    }

    /// <summary>
    /// Missing sent or received totals count as 0 before the sum is divided by the session
    /// duration.
    /// </summary>
    private static double? NetBytesPerSec(PersistedSession s)
    {
        var agg = s.Aggregates;
        if (agg is null) return null;
        return ((agg.TotalNetSentBytes ?? 0) + (agg.TotalNetReceivedBytes ?? 0))
            / RegressionImpactCalculator.DurationSeconds(s);
    }

    private static double? DiskBytesPerSec(PersistedSession s)
    {
        var agg = s.Aggregates;
        if (agg is null) return null;
        return ((agg.TotalDiskReadBytes ?? 0) + (agg.TotalDiskWriteBytes ?? 0))
            / RegressionImpactCalculator.DurationSeconds(s);
    }
}
