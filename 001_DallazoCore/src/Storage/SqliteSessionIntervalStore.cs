/*
 * Stores one row of aggregated metrics per interval window of a session and reads the rows back
 * for one or many sessions. SaveAsync writes every average and peak through the upsert built once
 * from Columns, and Map reads each of those columns with a null-aware getter. LoadForSessionAsync
 * wraps LoadForSessionsAsync, which builds an IN list with one parameter per id. Each call opens
 * and disposes its own connection.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Closed interval windows in the <c>session_intervals</c> table, one row per window, in time
/// order (rows go with their session on delete).
/// </summary>
public sealed class SqliteSessionIntervalStore : ISessionIntervalStore
{
    /// <summary>
    /// Column names do not always match property names: avg_net_recv_bps and peak_net_recv_bps hold
    /// the NetReceived values, so Columns, the Binds and Map have to be kept aligned by hand.
    /// </summary>
    private static readonly string[] Columns =
    [
        "id", "session_id", "interval_start", "interval_seconds", "sample_count", "avg_cpu_percent",
        "peak_cpu_percent", "avg_memory_bytes", "peak_memory_bytes", "avg_cpu_cores_used", "peak_cpu_cores_used",
        "avg_cpu_frequency_mhz", "peak_cpu_frequency_mhz", "avg_disk_read_bps", "peak_disk_read_bps",
        "avg_disk_write_bps", "peak_disk_write_bps", "avg_net_sent_bps", "peak_net_sent_bps", "avg_net_recv_bps",
        "peak_net_recv_bps", "avg_gpu_percent", "peak_gpu_percent", "avg_gpu_dedicated_vram_bytes",
        "peak_gpu_dedicated_vram_bytes", "avg_gpu_shared_vram_bytes", "peak_gpu_shared_vram_bytes",
    ];

    private static readonly string SaveSql = SqliteStoreExtensions.UpsertSql("session_intervals", Columns);

    private readonly SqliteDatabase _database;

    public SqliteSessionIntervalStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Each window is written through the shared upsert statement, keyed on the snapshot's id.
    /// </summary>
    public async Task SaveAsync(SessionIntervalSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var s = snapshot;
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = SaveSql;
        command.Bind("$id", s.Id);
        command.Bind("$session_id", s.SessionId);
        command.Bind("$interval_start", s.IntervalStart);
        command.Bind("$interval_seconds", s.IntervalSeconds);
        command.Bind("$sample_count", s.SampleCount);
        // Nullable metrics are bound as given, and Map reads a NULL back as null, so a missing
        // reading stays distinct from zero.
        command.Bind("$avg_cpu_percent", s.AvgCpuPercent);
        command.Bind("$peak_cpu_percent", s.PeakCpuPercent);
        command.Bind("$avg_memory_bytes", s.AvgMemoryBytes);
        command.Bind("$peak_memory_bytes", s.PeakMemoryBytes);
        command.Bind("$avg_cpu_cores_used", s.AvgCpuCoresUsed);
        command.Bind("$peak_cpu_cores_used", s.PeakCpuCoresUsed);
        command.Bind("$avg_cpu_frequency_mhz", s.AvgCpuFrequencyMhz);
        command.Bind("$peak_cpu_frequency_mhz", s.PeakCpuFrequencyMhz);
        command.Bind("$avg_disk_read_bps", s.AvgDiskReadBps);
        command.Bind("$peak_disk_read_bps", s.PeakDiskReadBps);
        command.Bind("$avg_disk_write_bps", s.AvgDiskWriteBps);
        command.Bind("$peak_disk_write_bps", s.PeakDiskWriteBps);
        command.Bind("$avg_net_sent_bps", s.AvgNetSentBps);
        command.Bind("$peak_net_sent_bps", s.PeakNetSentBps);
        // The recv columns take the NetReceived properties; because the names differ, a search by
        // property name will not find these columns.
        command.Bind("$avg_net_recv_bps", s.AvgNetReceivedBps);
        command.Bind("$peak_net_recv_bps", s.PeakNetReceivedBps);
        command.Bind("$avg_gpu_percent", s.AvgGpuPercent);
        command.Bind("$peak_gpu_percent", s.PeakGpuPercent);
        command.Bind("$avg_gpu_dedicated_vram_bytes", s.AvgGpuDedicatedVramBytes);
        command.Bind("$peak_gpu_dedicated_vram_bytes", s.PeakGpuDedicatedVramBytes);
        command.Bind("$avg_gpu_shared_vram_bytes", s.AvgGpuSharedVramBytes);
        command.Bind("$peak_gpu_shared_vram_bytes", s.PeakGpuSharedVramBytes);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the id in a one-element collection, so a single session gets the same query and
    /// ordering as the batch path.
    /// </summary>
    public Task<IReadOnlyList<SessionIntervalSnapshot>> LoadForSessionAsync(
        Guid sessionId, CancellationToken cancellationToken = default) =>
        LoadForSessionsAsync([sessionId], cancellationToken);

    public async Task<IReadOnlyList<SessionIntervalSnapshot>> LoadForSessionsAsync(
        IReadOnlyCollection<Guid> sessionIds, CancellationToken cancellationToken = default)
    {
        // An empty id set returns an empty list without opening a connection or building an IN
        // list.
        if (sessionIds.Count == 0)
        {
            return [];
        }

        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        // One parameter per id ($s0, $s1, ...) in the IN list.
        var names = sessionIds.Select((id, i) => (Name: "$s" + i, Id: id)).ToList();
        // Parameters are numbered by position, so two ids give IN ($s0, $s1) with $s0 bound to the
        // first; a duplicate id gets its own parameter, but each row still matches only once.
        command.CommandText =
            $"SELECT * FROM session_intervals WHERE session_id IN ({string.Join(", ", names.Select(n => n.Name))}) " +
            "ORDER BY session_id, interval_start";
        foreach (var (name, id) in names)
        {
            command.Bind(name, id);
        }
        // Rows come back grouped by session id and in interval_start order within each session,
        // not in the order the ids were passed.
        return await command.ReadAllAsync(Map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only id, session, start, length and sample count are required; every average and peak may be
    /// null, with percentages and core counts read as doubles and byte, rate and frequency values
    /// as 64-bit integers.
    /// </summary>
    private static SessionIntervalSnapshot Map(SqliteDataReader r) => new(
        Id: r.GetGuid("id"),
        SessionId: r.GetGuid("session_id"),
        IntervalStart: r.GetTime("interval_start"),
        IntervalSeconds: r.GetInt32("interval_seconds"),
        SampleCount: r.GetInt32("sample_count"),
        AvgCpuPercent: r.GetDoubleOrNull("avg_cpu_percent"),
        PeakCpuPercent: r.GetDoubleOrNull("peak_cpu_percent"),
        AvgMemoryBytes: r.GetInt64OrNull("avg_memory_bytes"),
        PeakMemoryBytes: r.GetInt64OrNull("peak_memory_bytes"),
        AvgCpuCoresUsed: r.GetDoubleOrNull("avg_cpu_cores_used"),
        PeakCpuCoresUsed: r.GetDoubleOrNull("peak_cpu_cores_used"),
        AvgCpuFrequencyMhz: r.GetInt64OrNull("avg_cpu_frequency_mhz"),
        PeakCpuFrequencyMhz: r.GetInt64OrNull("peak_cpu_frequency_mhz"),
        AvgDiskReadBps: r.GetInt64OrNull("avg_disk_read_bps"),
        PeakDiskReadBps: r.GetInt64OrNull("peak_disk_read_bps"),
        AvgDiskWriteBps: r.GetInt64OrNull("avg_disk_write_bps"),
        PeakDiskWriteBps: r.GetInt64OrNull("peak_disk_write_bps"),
        AvgNetSentBps: r.GetInt64OrNull("avg_net_sent_bps"),
        PeakNetSentBps: r.GetInt64OrNull("peak_net_sent_bps"),
        AvgNetReceivedBps: r.GetInt64OrNull("avg_net_recv_bps"),
        PeakNetReceivedBps: r.GetInt64OrNull("peak_net_recv_bps"),
        AvgGpuPercent: r.GetDoubleOrNull("avg_gpu_percent"),
        PeakGpuPercent: r.GetDoubleOrNull("peak_gpu_percent"),
        AvgGpuDedicatedVramBytes: r.GetInt64OrNull("avg_gpu_dedicated_vram_bytes"),
        PeakGpuDedicatedVramBytes: r.GetInt64OrNull("peak_gpu_dedicated_vram_bytes"),
        AvgGpuSharedVramBytes: r.GetInt64OrNull("avg_gpu_shared_vram_bytes"),
        PeakGpuSharedVramBytes: r.GetInt64OrNull("peak_gpu_shared_vram_bytes"));
}
