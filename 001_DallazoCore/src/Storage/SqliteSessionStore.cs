/*
 * Stores launched sessions in SQLite and reads them back as PersistedSession records. Each public
 * call asks the SqliteDatabase for a connection, runs one statement on it and disposes both before
 * returning. Writes go through the shared upsert built from Columns. List queries go through
 * QueryAsync and Map. The statistics, pruning, orphan recovery and health-flag calls issue their
 * own single SELECT, DELETE or UPDATE. Range filters and orderings compare started_at as text, and
 * every timestamp is bound through the same Bind conversion, so stored and compared values share
 * one format.
 */
using System.Text.Json;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Session history in the <c>sessions</c> table: the launch request and applied profile as JSON,
/// one column per <see cref="SessionAggregateStats"/> figure (all NULL while a session has no
/// aggregates), and the per-session flags. Every list comes back newest first.
/// </summary>
public sealed class SqliteSessionStore : ISessionStore
{
    /// <summary>
    /// Column order here is the INSERT column order of SaveSql, and SaveSql refers to every entry
    /// as a $name parameter. Each name therefore needs a matching Bind call in SaveAsync and, to be
    /// read back, a read in Map or MapAggregates.
    /// </summary>
    private static readonly string[] Columns =
    [
        "id", "project_id", "display_name", "request_json", "started_at", "exited_at", "exit_code", "applied_profile",
        "sample_count", "peak_cpu_percent", "avg_cpu_percent", "p95_cpu_percent", "peak_memory_bytes",
        "avg_memory_bytes", "peak_disk_read_bps", "peak_disk_write_bps", "total_disk_read_bytes",
        "total_disk_write_bytes", "peak_net_sent_bps", "peak_net_recv_bps", "total_net_sent_bytes",
        "total_net_recv_bytes", "launch_peak_cpu_percent", "launch_peak_memory_bytes", "launch_duration_ms",
        "time_to_steady_state_ms", "launch_time_to_ready_ms", "launch_detection_method", "avg_cpu_cores_used",
        "peak_cpu_cores_used", "avg_cpu_frequency_mhz", "peak_cpu_frequency_mhz", "avg_gpu_percent",
        "peak_gpu_percent", "avg_gpu_dedicated_vram_bytes", "peak_gpu_dedicated_vram_bytes",
        "avg_gpu_shared_vram_bytes", "peak_gpu_shared_vram_bytes", "gpu_adapter_name",
        "excluded_from_health", "was_manually_stopped", "was_orphaned", "git_branch", "git_commit", "git_commit_subject",
    ];

    /// <summary>
    /// Built once for the type. It inserts all Columns, and on an id conflict it updates every
    /// other column from the excluded row, so saving an existing id rewrites the whole row in
    /// place.
    /// </summary>
    private static readonly string SaveSql = SqliteStoreExtensions.UpsertSql("sessions", Columns);

    private readonly SqliteDatabase _database;

    public SqliteSessionStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Reads the whole table with no limit, sessions with the newest start first.
    /// </summary>
    public Task<IReadOnlyList<PersistedSession>> LoadAllAsync(CancellationToken cancellationToken = default) =>
        QueryAsync("SELECT * FROM sessions ORDER BY started_at DESC", _ => { }, cancellationToken);

    /// <summary>
    /// Writes every column on each call. A field that is null in the record, such as ExitedAt,
    /// overwrites any earlier stored value with NULL.
    /// </summary>
    public async Task SaveAsync(PersistedSession session, CancellationToken cancellationToken = default)
    {
        // When Aggregates is null, each a?. binding below yields null, so all aggregate columns
        // become NULL together. Map relies on sample_count being NULL to return no aggregates.
        var a = session.Aggregates;
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = SaveSql;
        command.Bind("$id", session.Id);
        command.Bind("$project_id", session.ProjectId);
        // display_name is NOT NULL; a session without a name is stored as "" and read back as null.
        command.Bind("$display_name", session.DisplayName ?? string.Empty);
        // Request is stored as System.Text.Json text with default options, which is what
        // GetJsonOrNull reads back.
        command.Bind("$request_json", JsonSerializer.Serialize(session.Request));
        command.Bind("$started_at", session.StartedAt);
        command.Bind("$exited_at", session.ExitedAt);
        command.Bind("$exit_code", session.ExitCode);
        // A null profile serializes to the JSON text null. That reads back as null, and Map then
        // replaces it with ThrottlingProfile.Unlimited.
        command.Bind("$applied_profile", JsonSerializer.Serialize(session.AppliedProfile));
        command.Bind("$sample_count", a?.SampleCount);
        command.Bind("$peak_cpu_percent", a?.PeakCpuPercent);
        command.Bind("$avg_cpu_percent", a?.AvgCpuPercent);
        command.Bind("$p95_cpu_percent", a?.P95CpuPercent);
        command.Bind("$peak_memory_bytes", a?.PeakMemoryBytes);
        command.Bind("$avg_memory_bytes", a?.AvgMemoryBytes);
        command.Bind("$peak_disk_read_bps", a?.PeakDiskReadBps);
        command.Bind("$peak_disk_write_bps", a?.PeakDiskWriteBps);
        command.Bind("$total_disk_read_bytes", a?.TotalDiskReadBytes);
        command.Bind("$total_disk_write_bytes", a?.TotalDiskWriteBytes);
        command.Bind("$peak_net_sent_bps", a?.PeakNetSentBps);
        command.Bind("$peak_net_recv_bps", a?.PeakNetReceivedBps);
        command.Bind("$total_net_sent_bytes", a?.TotalNetSentBytes);
        command.Bind("$total_net_recv_bytes", a?.TotalNetReceivedBytes);
        command.Bind("$launch_peak_cpu_percent", a?.LaunchPeakCpuPercent);
        command.Bind("$launch_peak_memory_bytes", a?.LaunchPeakMemoryBytes);
        command.Bind("$launch_duration_ms", a?.LaunchDurationMs);
        command.Bind("$time_to_steady_state_ms", a?.TimeToSteadyStateMs);
        command.Bind("$launch_time_to_ready_ms", a?.LaunchTimeToReadyMs);
        // The enum value reaches Bind boxed as its underlying enum, so it is stored as its
        // integer. MapAggregates casts that integer back.
        command.Bind("$launch_detection_method", a?.LaunchDetectionMethod);
        command.Bind("$avg_cpu_cores_used", a?.AvgCpuCoresUsed);
        command.Bind("$peak_cpu_cores_used", a?.PeakCpuCoresUsed);
        command.Bind("$avg_cpu_frequency_mhz", a?.AvgCpuFrequencyMhz);
        command.Bind("$peak_cpu_frequency_mhz", a?.PeakCpuFrequencyMhz);
        command.Bind("$avg_gpu_percent", a?.AvgGpuPercent);
        command.Bind("$peak_gpu_percent", a?.PeakGpuPercent);
        command.Bind("$avg_gpu_dedicated_vram_bytes", a?.AvgGpuDedicatedVramBytes);
        command.Bind("$peak_gpu_dedicated_vram_bytes", a?.PeakGpuDedicatedVramBytes);
        command.Bind("$avg_gpu_shared_vram_bytes", a?.AvgGpuSharedVramBytes);
        command.Bind("$peak_gpu_shared_vram_bytes", a?.PeakGpuSharedVramBytes);
        command.Bind("$gpu_adapter_name", a?.GpuAdapterName);
        // Bind writes flags as 1 or 0. GetBool reads back any non-zero value as true.
        command.Bind("$excluded_from_health", session.ExcludedFromHealth);
        command.Bind("$was_manually_stopped", session.WasManuallyStopped);
        command.Bind("$was_orphaned", session.WasOrphaned);
        command.Bind("$git_branch", session.GitBranch);
        command.Bind("$git_commit", session.GitCommit);
        command.Bind("$git_commit_subject", session.GitCommitSubject);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the row with this id. An unknown id deletes nothing and raises no error.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM sessions WHERE id = $id", c => c.Bind("$id", id), cancellationToken);

    /// <summary>
    /// since is inclusive and until is exclusive, so two ranges that share a boundary never both
    /// return the same session.
    /// </summary>
    public Task<IReadOnlyList<PersistedSession>> LoadForRangeAsync(
        DateTimeOffset since, DateTimeOffset until, CancellationToken cancellationToken = default) =>
        QueryAsync(
            "SELECT * FROM sessions WHERE started_at >= $since AND started_at < $until ORDER BY started_at DESC",
            c =>
            {
                // Bind converts both bounds to UTC round-trip text, so the comparison with the
                // stored text follows time order whatever offset the caller passes.
                c.Bind("$since", since);
                c.Bind("$until", until);
            },
            cancellationToken);

    /// <summary>
    /// Returns at most limit sessions of one project, newest first. project_id is matched against
    /// the Guid's string form, which is the same form SaveAsync binds.
    /// </summary>
    public Task<IReadOnlyList<PersistedSession>> LoadForProjectAsync(
        Guid projectId, int limit, CancellationToken cancellationToken = default) =>
        QueryAsync(
            "SELECT * FROM sessions WHERE project_id = $project ORDER BY started_at DESC LIMIT $limit",
            c =>
            {
                c.Bind("$project", projectId);
                // SQLite treats a negative LIMIT as no limit, so a negative value returns every
                // matching row, while 0 returns none.
                c.Bind("$limit", limit);
            },
            cancellationToken);

    /// <summary>
    /// Uses the same ordering and limit handling as LoadForProjectAsync, but across all projects.
    /// </summary>
    public Task<IReadOnlyList<PersistedSession>> LoadRecentAsync(int limit, CancellationToken cancellationToken = default) =>
        QueryAsync("SELECT * FROM sessions ORDER BY started_at DESC LIMIT $limit", c => c.Bind("$limit", limit), cancellationToken);

    /// <summary>
    /// Counts only sessions that have exited. Open rows are left out until they exit or
    /// RecoverOrphanedSessionsAsync closes them.
    /// </summary>
    public async Task<SessionLifetimeStats> GetLifetimeStatsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT started_at, exited_at, exit_code, was_manually_stopped, was_orphaned FROM sessions WHERE exited_at IS NOT NULL";
        var completed = 0;
        var failed = 0;
        var total = TimeSpan.Zero;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Failed means orphaned, or a non-zero exit the user did not cause by pressing Stop
            // (the same rule the regression scorer uses for a clean session).
            var exitCode = reader.GetInt32OrNull("exit_code");
            // For example, exit code 1 after Stop counts as completed, while exit code 1 without
            // Stop counts as failed. A null exit code counts as completed unless the row is
            // orphaned. An orphaned row counts as failed whatever its exit code.
            if (reader.GetBool("was_orphaned") || (exitCode is not null and not 0 && !reader.GetBool("was_manually_stopped")))
                failed++;
            else
                completed++;
            // exited_at is non-NULL here because of the WHERE clause. started_at is read with
            // GetTime, which throws if the column is NULL.
            var duration = reader.GetTime("exited_at") - reader.GetTime("started_at");
            // A row whose exited_at is not after started_at adds nothing to total but still counts
            // in ended, so it lowers the average.
            if (duration > TimeSpan.Zero)
                total += duration;
        }

        var ended = completed + failed;
        // With no ended sessions, Empty avoids a division by zero. Otherwise the average is total
        // divided by ended; for example, 3 sessions totalling 90 minutes give 30 minutes.
        return ended == 0
            ? SessionLifetimeStats.Empty
            : new SessionLifetimeStats(completed, failed, total, total / ended);
    }

    /// <summary>
    /// Deletes rows by start time whether or not the session ever exited, and returns how many rows
    /// were removed.
    /// </summary>
    public async Task<int> PruneOlderThanAsync(DateTimeOffset olderThan, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        // The comparison is strict, so a session that started exactly at olderThan is kept.
        command.CommandText = "DELETE FROM sessions WHERE started_at < $cutoff";
        command.Bind("$cutoff", olderThan);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number of rows it closed. Each closed row gets exited_at equal to olderThan, and
    /// started_at &lt; $at ensures a positive duration. GetLifetimeStatsAsync measures such a
    /// session up to that instant and counts it as failed.
    /// </summary>
    public async Task<int> RecoverOrphanedSessionsAsync(DateTimeOffset olderThan, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        // A row still open (no exited_at) was left by an instance that died before its exit
        // handler ran: it is closed at the supplied instant and marked orphaned.
        command.CommandText =
            "UPDATE sessions SET exited_at = $at, was_orphaned = 1 WHERE exited_at IS NULL AND started_at < $at";
        // One parameter serves as both the started_at cutoff and the exit time written, so a row
        // started at or after it stays open.
        command.Bind("$at", olderThan);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only the health flag. An unknown id updates nothing.
    /// </summary>
    public Task SetExcludedFromHealthAsync(Guid sessionId, bool excluded, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE sessions SET excluded_from_health = $excluded WHERE id = $id",
            c =>
            {
                c.Bind("$id", sessionId);
                c.Bind("$excluded", excluded);
            },
            cancellationToken);

    /// <summary>
    /// Shared body for single statements that return no rows. The bind callback adds parameters
    /// after CommandText is set.
    /// </summary>
    private async Task ExecuteAsync(string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared body for every list query. Rows keep the order the SQL gives, and Map turns each one
    /// into a PersistedSession.
    /// </summary>
    private async Task<IReadOnlyList<PersistedSession>> QueryAsync(
        string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        return await command.ReadAllAsync(Map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// DisplayName turns the stored empty string back into null. project_id is parsed into a Guid
    /// only when present. Aggregates exists only when sample_count is non-NULL, which mirrors how
    /// SaveAsync writes all aggregate columns as NULL together.
    /// </summary>
    private static PersistedSession Map(SqliteDataReader r) => new(
        Id: r.GetGuid("id"),
        DisplayName: r.GetString("display_name") is { Length: > 0 } name ? name : null,
        Request: r.GetJsonOrNull<LaunchRequest>("request_json")!,
        StartedAt: r.GetTime("started_at"),
        ExitedAt: r.GetTimeOrNull("exited_at"),
        ExitCode: r.GetInt32OrNull("exit_code"),
        AppliedProfile: r.GetJsonOrNull<ThrottlingProfile>("applied_profile") ?? ThrottlingProfile.Unlimited,
        ProjectId: r.GetStringOrNull("project_id") is { } projectId ? Guid.Parse(projectId) : null,
        Aggregates: r.GetInt32OrNull("sample_count") is { } sampleCount ? MapAggregates(r, sampleCount) : null,
        WasManuallyStopped: r.GetBool("was_manually_stopped"),
        WasOrphaned: r.GetBool("was_orphaned"),
        GitBranch: r.GetStringOrNull("git_branch"),
        GitCommit: r.GetStringOrNull("git_commit"),
        GitCommitSubject: r.GetStringOrNull("git_commit_subject"),
        ExcludedFromHealth: r.GetBool("excluded_from_health"));

    /// <summary>
    /// Called only once sample_count is known to be non-NULL. Every other figure is read on its
    /// own, so any of them can still be null. Integer columns come through GetInt32OrNull, which
    /// narrows the stored 64-bit value with a cast.
    /// </summary>
    private static SessionAggregateStats MapAggregates(SqliteDataReader r, int sampleCount) => new(
        SampleCount: sampleCount,
        PeakCpuPercent: r.GetDoubleOrNull("peak_cpu_percent"),
        AvgCpuPercent: r.GetDoubleOrNull("avg_cpu_percent"),
        P95CpuPercent: r.GetDoubleOrNull("p95_cpu_percent"),
        PeakMemoryBytes: r.GetInt64OrNull("peak_memory_bytes"),
        AvgMemoryBytes: r.GetInt64OrNull("avg_memory_bytes"),
        PeakDiskReadBps: r.GetInt64OrNull("peak_disk_read_bps"),
        PeakDiskWriteBps: r.GetInt64OrNull("peak_disk_write_bps"),
        TotalDiskReadBytes: r.GetInt64OrNull("total_disk_read_bytes"),
        TotalDiskWriteBytes: r.GetInt64OrNull("total_disk_write_bytes"),
        PeakNetSentBps: r.GetInt64OrNull("peak_net_sent_bps"),
        PeakNetReceivedBps: r.GetInt64OrNull("peak_net_recv_bps"),
        TotalNetSentBytes: r.GetInt64OrNull("total_net_sent_bytes"),
        TotalNetReceivedBytes: r.GetInt64OrNull("total_net_recv_bytes"),
        LaunchPeakCpuPercent: r.GetDoubleOrNull("launch_peak_cpu_percent"),
        LaunchPeakMemoryBytes: r.GetInt64OrNull("launch_peak_memory_bytes"),
        LaunchDurationMs: r.GetInt32OrNull("launch_duration_ms"),
        TimeToSteadyStateMs: r.GetInt32OrNull("time_to_steady_state_ms"),
        AvgCpuCoresUsed: r.GetDoubleOrNull("avg_cpu_cores_used"),
        PeakCpuCoresUsed: r.GetDoubleOrNull("peak_cpu_cores_used"),
        AvgCpuFrequencyMhz: r.GetInt64OrNull("avg_cpu_frequency_mhz"),
        PeakCpuFrequencyMhz: r.GetInt64OrNull("peak_cpu_frequency_mhz"),
        PeakGpuPercent: r.GetDoubleOrNull("peak_gpu_percent"),
        AvgGpuPercent: r.GetDoubleOrNull("avg_gpu_percent"),
        PeakGpuDedicatedVramBytes: r.GetInt64OrNull("peak_gpu_dedicated_vram_bytes"),
        AvgGpuDedicatedVramBytes: r.GetInt64OrNull("avg_gpu_dedicated_vram_bytes"),
        PeakGpuSharedVramBytes: r.GetInt64OrNull("peak_gpu_shared_vram_bytes"),
        AvgGpuSharedVramBytes: r.GetInt64OrNull("avg_gpu_shared_vram_bytes"),
        GpuAdapterName: r.GetStringOrNull("gpu_adapter_name"),
        LaunchTimeToReadyMs: r.GetInt32OrNull("launch_time_to_ready_ms"),
        LaunchDetectionMethod: (LaunchDetectionMethod?)r.GetInt32OrNull("launch_detection_method"));
}
