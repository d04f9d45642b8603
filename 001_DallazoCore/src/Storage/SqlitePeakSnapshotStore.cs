/*
 * Stores peak snapshots in SQLite, turning the nested payload into JSON text on save and back into
 * a PeakSnapshotPayload in Map on load. Saves go through the upsert built once from Columns. Reads
 * return one session's snapshots oldest first, and CountAllAsync gives the total across all
 * sessions. Each method opens and disposes its own connection.
 */
using System.Text.Json;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Peak snapshots in the <c>peak_snapshots</c> table, the <see cref="PeakSnapshotPayload"/> as
/// JSON in <c>payload_json</c> (rows go with their session on delete).
/// </summary>
public sealed class SqlitePeakSnapshotStore : IPeakSnapshotStore
{
    private static readonly string[] Columns =
    [
        "id", "session_id", "captured_at", "trigger_metric", "trigger_value", "trigger_threshold",
        "held_seconds", "payload_json",
    ];

    private static readonly string SaveSql = SqliteStoreExtensions.UpsertSql("peak_snapshots", Columns);

    private readonly SqliteDatabase _database;

    public SqlitePeakSnapshotStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public async Task SaveAsync(PeakSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = SaveSql;
        command.Bind("$id", snapshot.Id);
        command.Bind("$session_id", snapshot.SessionId);
        command.Bind("$captured_at", snapshot.CapturedAt);
        command.Bind("$trigger_metric", snapshot.TriggerMetric);
        command.Bind("$trigger_value", snapshot.TriggerValue);
        command.Bind("$trigger_threshold", snapshot.TriggerThreshold);
        command.Bind("$held_seconds", snapshot.HeldSeconds);
        // The payload is written with default JsonSerializer settings and read back as
        // PeakSnapshotPayload, so renaming its properties would leave older rows without those
        // values when they are loaded.
        command.Bind("$payload_json", JsonSerializer.Serialize(snapshot.Payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PeakSnapshot>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM peak_snapshots WHERE session_id = $session ORDER BY captured_at";
        // This query names its parameter $session rather than $id, so the Bind must use that name.
        command.Bind("$session", sessionId);
        return await command.ReadAllAsync(Map, cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> CountAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM peak_snapshots";
        // COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 narrows it to the int the
        // method returns.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// trigger_metric is stored as an integer and cast back to PeakTriggerMetric, so the enum's
    /// numeric values must not change; the payload is read from its JSON column.
    /// </summary>
    private static PeakSnapshot Map(SqliteDataReader r) => new(
        Id: r.GetGuid("id"),
        SessionId: r.GetGuid("session_id"),
        CapturedAt: r.GetTime("captured_at"),
        TriggerMetric: (PeakTriggerMetric)r.GetInt32("trigger_metric"),
        TriggerValue: r.GetDouble("trigger_value"),
        TriggerThreshold: r.GetDouble("trigger_threshold"),
        HeldSeconds: r.GetInt32("held_seconds"),
        Payload: r.GetJsonOrNull<PeakSnapshotPayload>("payload_json")!);
}
