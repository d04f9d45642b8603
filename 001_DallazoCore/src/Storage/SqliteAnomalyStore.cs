/*
 * Persists detected anomalies to SQLite and reads them back as lists. SaveAsync binds every field
 * and runs the shared upsert statement, which is built once from Columns. The three load methods
 * differ only in their SQL and all route through QueryAsync, which binds an id and a limit and
 * turns each row into an Anomaly with Map. Each call opens and disposes its own connection, so the
 * store keeps no state beyond the database handle.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Detected anomalies in the <c>anomalies</c> table (rows go with their session on delete).
/// Project and recent lists are newest first; a session's list is in capture order.
/// </summary>
public sealed class SqliteAnomalyStore : IAnomalyStore
{
    /// <summary>
    /// Column order feeds the generated upsert; SaveAsync binds one $-prefixed parameter per entry,
    /// so a column added here also needs a matching Bind and a read in Map.
    /// </summary>
    private static readonly string[] Columns =
    [
        "id", "session_id", "project_id", "kind", "metric", "captured_at", "severity", "score",
        "observed_value", "baseline_value", "comparison_text", "payload_json",
    ];

    private static readonly string SaveSql = SqliteStoreExtensions.UpsertSql("anomalies", Columns);

    private readonly SqliteDatabase _database;

    public SqliteAnomalyStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public async Task SaveAsync(Anomaly anomaly, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = SaveSql;
        command.Bind("$id", anomaly.Id);
        command.Bind("$session_id", anomaly.SessionId);
        command.Bind("$project_id", anomaly.ProjectId);
        // Map reads kind, metric and severity back as integers cast to their enums, so those
        // numeric values must stay stable for existing rows to read correctly.
        command.Bind("$kind", anomaly.Kind);
        command.Bind("$metric", anomaly.Metric);
        command.Bind("$captured_at", anomaly.CapturedAt);
        command.Bind("$severity", anomaly.Severity);
        command.Bind("$score", anomaly.Score);
        command.Bind("$observed_value", anomaly.ObservedValue);
        command.Bind("$baseline_value", anomaly.BaselineValue);
        command.Bind("$comparison_text", anomaly.ComparisonText);
        command.Bind("$payload_json", anomaly.PayloadJson);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<Anomaly>> LoadForProjectAsync(Guid projectId, int limit, CancellationToken cancellationToken = default) =>
        QueryAsync("SELECT * FROM anomalies WHERE project_id = $id ORDER BY captured_at DESC LIMIT $limit",
            projectId, limit, cancellationToken);

    /// <summary>
    /// No LIMIT clause is used here, so every anomaly for the session comes back, oldest first.
    /// </summary>
    public Task<IReadOnlyList<Anomaly>> LoadForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        QueryAsync("SELECT * FROM anomalies WHERE session_id = $id ORDER BY captured_at",
            sessionId, null, cancellationToken);

    public Task<IReadOnlyList<Anomaly>> LoadRecentAsync(int limit, CancellationToken cancellationToken = default) =>
        QueryAsync("SELECT * FROM anomalies ORDER BY captured_at DESC LIMIT $limit", null, limit, cancellationToken);

    private async Task<IReadOnlyList<Anomaly>> QueryAsync(
        string sql, Guid? id, int? limit, CancellationToken cancellationToken)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Both parameters are bound on every call; a query that lacks one, as in LoadRecentAsync
        // or LoadForSessionAsync, gets null for it.
        command.Bind("$id", id);
        command.Bind("$limit", limit);
        return await command.ReadAllAsync(Map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Baseline stays nullable, while a NULL comparison text or payload reads as an empty string,
    /// so callers never get null for those two.
    /// </summary>
    private static Anomaly Map(SqliteDataReader r) => new(
        Id: r.GetGuid("id"),
        SessionId: r.GetGuid("session_id"),
        ProjectId: r.GetGuid("project_id"),
        Kind: (AnomalyKind)r.GetInt32("kind"),
        Metric: (AnomalyMetric)r.GetInt32("metric"),
        CapturedAt: r.GetTime("captured_at"),
        Severity: (AnomalySeverity)r.GetInt32("severity"),
        Score: r.GetDouble("score"),
        ObservedValue: r.GetDouble("observed_value"),
        BaselineValue: r.GetDoubleOrNull("baseline_value"),
        ComparisonText: r.GetStringOrNull("comparison_text") ?? string.Empty,
        PayloadJson: r.GetStringOrNull("payload_json") ?? string.Empty);
}
