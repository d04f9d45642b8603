/*
 * Opens a SQLite database file, creating its folder if needed, and brings the schema up to date
 * the first time any caller asks for a connection. Open calls EnsureInitialized, which under a
 * lock runs the base DDL in SchemaSql, adds missing columns one at a time through EnsureColumn,
 * creates later tables, and runs one-off data fixes through ApplyOnce, which records each fix by
 * name in schema_migrations. The _initialized flag is the shared state: once it is set, every
 * later Open skips the migration work and only creates a connection. Every step is guarded by IF
 * NOT EXISTS, a column lookup or a migration record, so the whole sequence can run again against
 * an existing file without changing what is already there.
 */
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Thin wrapper around Microsoft.Data.Sqlite. Creates the file and required
/// schema on first open. WAL mode + PRAGMA synchronous=NORMAL is the standard
/// SQLite recipe for the kind of single-writer local app this runs.
/// </summary>
public sealed class SqliteDatabase
{
    /// <summary>
    /// Built once in the constructor and reused for every connection, including the one used for
    /// migration, so all connections share the same file, open mode, cache and pooling settings.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set only after every migration step has finished; if any step throws, it stays false and the
    /// next Open runs the whole sequence again.
    /// </summary>
    private bool _initialized;

    public SqliteDatabase(string filePath)
    {
        // Null, empty and whitespace-only paths are rejected before anything touches the file
        // system.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Database file path is required.", nameof(filePath));
        }

        // For a bare file name such as "app.db" this is empty, so no folder is created and the
        // file is resolved against the current working directory; CreateDirectory does nothing
        // when the folder already exists.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        FilePath = filePath;
        // ReadWriteCreate lets SQLite create the file on first open instead of failing, and
        // Pooling lets disposed connections go back to a pool for reuse by later Open calls.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
        }.ToString();
    }

    public string FilePath { get; }

    /// <summary>
    /// Hand out a fully migrated connection. Caller owns disposal.
    /// </summary>
    public SqliteConnection Open()
    {
        // Migration has to finish before the first connection is handed out, so no caller ever
        // runs queries against tables that still lack their newer columns.
        EnsureInitialized();
        // A new connection object is created on every call; the caller must dispose it.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Guards the one-time migration so that two threads calling Open for the first time cannot
    /// both run it.
    /// </summary>
    private readonly object _initGate = new();

    private void EnsureInitialized()
    {
        // Fast path: once migration has succeeded, no lock is taken on later calls.
        if (_initialized)
        {
            return;
        }

        lock (_initGate)
        {
            // Checked again inside the lock because another thread may have finished migration
            // while this one was waiting; that thread's work is then not repeated.
            if (_initialized)
            {
                return;
            }

            // A connection used only for migration; it is disposed when the lock block ends, after
            // the flag is set.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            using (var pragma = connection.CreateCommand())
            {
                // SchemaSql holds several statements run in one command; its CREATE TABLE IF NOT
                // EXISTS statements leave an existing table exactly as it is, which is why the
                // EnsureColumn calls below have to follow it.
                pragma.CommandText = SchemaSql;
                pragma.ExecuteNonQuery();
            }

            // Some of these columns are also in SchemaSql's CREATE TABLE; for a new file the
            // lookup finds them and returns, while a file created from an older table layout gets
            // them added here. Example: an older projects table without allow_internet gains it
            // with DEFAULT 1, so every existing project reads 1. SQLite refuses to add a NOT NULL
            // column without a default, which is why every NOT NULL definition here carries one.
            EnsureColumn(connection, "projects", "allow_internet", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, "projects", "is_floating_enabled", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, "projects", "git_client", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "projects", "web_server_profile", "TEXT NULL");
            EnsureColumn(connection, "projects", "dependencies", "TEXT NULL");
            EnsureColumn(connection, "projects", "container_profile", "TEXT NULL");
            // Existing projects get a 60-second interval; the session_intervals comment in the DDL
            // below notes this value is captured at session start.
            EnsureColumn(connection, "projects", "interval_snapshot_seconds", "INTEGER NOT NULL DEFAULT 60");
            EnsureColumn(connection, "projects", "linked_compose_service", "TEXT NULL");
            EnsureColumn(connection, "projects", "include_gpu", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "projects", "score_gpu_vram", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, "projects", "score_gpu_usage", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "projects", "deleted_at", "TEXT NULL");
            EnsureColumn(connection, "projects", "runtime", "TEXT NULL");
            EnsureColumn(connection, "projects", "score_private_memory", "INTEGER NOT NULL DEFAULT 0");
            // accent_tint and language also appear in the app_settings CREATE TABLE, so on a new
            // file these two calls find the columns and do nothing.
            EnsureColumn(connection, "app_settings", "accent_tint", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "app_settings", "language", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "app_settings", "show_floating_terminal_alongside", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "app_settings", "is_pro_dev_override", "INTEGER NOT NULL DEFAULT 1");
            // Existing settings rows start with 10 days; the value is stored here and read
            // elsewhere.
            EnsureColumn(connection, "app_settings", "deleted_project_retention_days", "INTEGER NOT NULL DEFAULT 10");
            EnsureColumn(connection, "app_settings", "is_sidebar_collapsed", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "app_settings", "update_manifest_url", "TEXT NULL");
            EnsureColumn(connection, "app_settings", "auto_update_check_enabled", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, "app_settings", "show_gpu_stats", "INTEGER NOT NULL DEFAULT 0");
            // Gaming Overlay. Opacity is 0..100 (% alpha); default 10. Show FPS defaults true.
            EnsureColumn(connection, "app_settings", "gaming_overlay_style", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "app_settings", "gaming_overlay_opacity", "INTEGER NOT NULL DEFAULT 10");
            // Stored as a whole-number percentage, so the default of 100 means unscaled text.
            EnsureColumn(connection, "app_settings", "overlay_font_scale_percent", "INTEGER NOT NULL DEFAULT 100");
            EnsureColumn(connection, "app_settings", "gaming_overlay_show_fps", "INTEGER NOT NULL DEFAULT 1");
            // Session metrics are nullable with no default, so sessions recorded before a column
            // existed read NULL rather than zero and readers have to handle that absence.
            EnsureColumn(connection, "sessions", "sample_count", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_cpu_percent", "REAL    NULL");
            EnsureColumn(connection, "sessions", "avg_cpu_percent", "REAL    NULL");
            EnsureColumn(connection, "sessions", "p95_cpu_percent", "REAL    NULL");
            EnsureColumn(connection, "sessions", "peak_memory_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "avg_memory_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_disk_read_bps", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_disk_write_bps", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "total_disk_read_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "total_disk_write_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_net_sent_bps", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_net_recv_bps", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "total_net_sent_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "total_net_recv_bytes", "INTEGER NULL");
            // Launch phase captured separately from overall session peak.
            EnsureColumn(connection, "sessions", "launch_peak_cpu_percent", "REAL    NULL");
            EnsureColumn(connection, "sessions", "launch_peak_memory_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "launch_duration_ms", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "time_to_steady_state_ms", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "launch_time_to_ready_ms", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "launch_detection_method", "INTEGER NULL");
            // These three flags are NOT NULL with default 0, so every older session reads as not
            // excluded, not manually stopped and not orphaned.
            EnsureColumn(connection, "sessions", "excluded_from_health", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "sessions", "was_manually_stopped", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "sessions", "was_orphaned", "INTEGER NOT NULL DEFAULT 0");
            // CPU frequency / per-logical-core telemetry. All nullable so
            // older sessions land as silently absent.
            EnsureColumn(connection, "sessions", "avg_cpu_cores_used", "REAL    NULL");
            EnsureColumn(connection, "sessions", "peak_cpu_cores_used", "REAL    NULL");
            EnsureColumn(connection, "sessions", "avg_cpu_frequency_mhz", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_cpu_frequency_mhz", "INTEGER NULL");
            // Git attribution — branch, commit and subject stamped per session.
            EnsureColumn(connection, "sessions", "git_branch", "TEXT NULL");
            EnsureColumn(connection, "sessions", "git_commit", "TEXT NULL");
            EnsureColumn(connection, "sessions", "git_commit_subject", "TEXT NULL");

            // GPU usage + VRAM. Nullable so historical sessions land as
            // silently absent rather than 0.
            EnsureColumn(connection, "sessions", "avg_gpu_percent", "REAL    NULL");
            EnsureColumn(connection, "sessions", "peak_gpu_percent", "REAL    NULL");
            EnsureColumn(connection, "sessions", "avg_gpu_dedicated_vram_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_gpu_dedicated_vram_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "avg_gpu_shared_vram_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "peak_gpu_shared_vram_bytes", "INTEGER NULL");
            EnsureColumn(connection, "sessions", "gpu_adapter_name", "TEXT    NULL");

            // Behavioral anomaly detection. Tables are created via
            // separate-statement DDL since EnsureColumn can only add
            // columns to existing tables.
            using (var anomalyCreate = connection.CreateCommand())
            {
                // With foreign-key enforcement on, deleting a session removes its anomaly rows.
                // The two indexes pair project_id and session_id with captured_at so per-project
                // and per-session anomaly lists can be read in time order.
                anomalyCreate.CommandText = @"
                    CREATE TABLE IF NOT EXISTS anomalies (
                        id                  TEXT PRIMARY KEY,
                        session_id          TEXT NOT NULL,
                        project_id          TEXT NOT NULL,
                        kind                INTEGER NOT NULL,
                        metric              INTEGER NOT NULL,
                        captured_at         TEXT NOT NULL,
                        severity            INTEGER NOT NULL,
                        score               REAL NOT NULL,
                        observed_value      REAL NOT NULL,
                        baseline_value      REAL NULL,
                        comparison_text     TEXT NULL,
                        payload_json        TEXT NULL,
                        FOREIGN KEY(session_id) REFERENCES sessions(id) ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS idx_anomalies_project
                        ON anomalies(project_id, captured_at);
                    CREATE INDEX IF NOT EXISTS idx_anomalies_session
                        ON anomalies(session_id, captured_at);
                ";
                anomalyCreate.ExecuteNonQuery();
            }

            // Load / Stress test results; schema is created unconditionally.
            using (var loadTestCreate = connection.CreateCommand())
            {
                // Unlike anomalies, load_tests has no foreign key: project_id is a plain text
                // column, and rows stay in place regardless of what happens to sessions. The index
                // pairs project_id with started_at for per-project history.
                loadTestCreate.CommandText = @"
                    CREATE TABLE IF NOT EXISTS load_tests (
                        id                  TEXT PRIMARY KEY,
                        project_id          TEXT NOT NULL,
                        workspace_name      TEXT NOT NULL,
                        scenario_name       TEXT NOT NULL,
                        virtual_users       INTEGER NOT NULL,
                        started_at          TEXT NOT NULL,
                        finished_at         TEXT NOT NULL,
                        was_cancelled       INTEGER NOT NULL DEFAULT 0,
                        total_requests      INTEGER NOT NULL DEFAULT 0,
                        failed_requests     INTEGER NOT NULL DEFAULT 0,
                        error_rate          REAL NOT NULL DEFAULT 0,
                        requests_per_second REAL NULL,
                        latency_p95_ms      REAL NULL,
                        ingested_at         TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_load_tests_project
                        ON load_tests(project_id, started_at);
                ";
                loadTestCreate.ExecuteNonQuery();
            }

            // Peak Snapshot — capture of the project's state at the moment
            // a chart exceeds a threshold.
            using (var peakCreate = connection.CreateCommand())
            {
                // One command creates both peak_snapshots and session_intervals together with
                // their indexes; each table is tied to sessions with ON DELETE CASCADE.
                peakCreate.CommandText = @"
                    CREATE TABLE IF NOT EXISTS peak_snapshots (
                        id                  TEXT PRIMARY KEY,
                        session_id          TEXT NOT NULL,
                        captured_at         TEXT NOT NULL,
                        trigger_metric      INTEGER NOT NULL,
                        trigger_value       REAL NOT NULL,
                        trigger_threshold   REAL NOT NULL,
                        held_seconds        INTEGER NOT NULL,
                        payload_json        TEXT NOT NULL,
                        FOREIGN KEY(session_id) REFERENCES sessions(id) ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS idx_peak_snapshots_session
                        ON peak_snapshots(session_id, captured_at);

                    -- Per-interval snapshots — one row per closed
                    -- window of wall time during a session, captured
                    -- by SessionIntervalRollup. Holds the window-
                    -- averaged + peak values for every metric the
                    -- Session Detail page wants to chart. Interval
                    -- length is per-project (interval_snapshot_seconds
                    -- column on projects), captured at session start.
                    -- ON DELETE CASCADE so deleting a session
                    -- automatically drops its intervals.
                    CREATE TABLE IF NOT EXISTS session_intervals (
                        id                       TEXT PRIMARY KEY,
                        session_id               TEXT NOT NULL,
                        interval_start           TEXT NOT NULL,
                        interval_seconds         INTEGER NOT NULL,
                        sample_count             INTEGER NOT NULL,
                        avg_cpu_percent          REAL    NULL,
                        peak_cpu_percent         REAL    NULL,
                        avg_memory_bytes         INTEGER NULL,
                        peak_memory_bytes        INTEGER NULL,
                        avg_cpu_cores_used       REAL    NULL,
                        peak_cpu_cores_used      REAL    NULL,
                        avg_cpu_frequency_mhz    INTEGER NULL,
                        peak_cpu_frequency_mhz   INTEGER NULL,
                        avg_disk_read_bps        INTEGER NULL,
                        peak_disk_read_bps       INTEGER NULL,
                        avg_disk_write_bps       INTEGER NULL,
                        peak_disk_write_bps      INTEGER NULL,
                        avg_net_sent_bps         INTEGER NULL,
                        peak_net_sent_bps        INTEGER NULL,
                        avg_net_recv_bps         INTEGER NULL,
                        peak_net_recv_bps        INTEGER NULL,
                        avg_gpu_percent              REAL    NULL,
                        peak_gpu_percent             REAL    NULL,
                        avg_gpu_dedicated_vram_bytes INTEGER NULL,
                        peak_gpu_dedicated_vram_bytes INTEGER NULL,
                        avg_gpu_shared_vram_bytes    INTEGER NULL,
                        peak_gpu_shared_vram_bytes   INTEGER NULL,
                        FOREIGN KEY(session_id) REFERENCES sessions(id) ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS idx_session_intervals_session
                        ON session_intervals(session_id, interval_start);
                ";
                peakCreate.ExecuteNonQuery();
            }

            // Force the GPU columns through the EnsureColumn path so older
            // databases gain them on first open after upgrade.
            EnsureColumn(connection, "session_intervals", "avg_gpu_percent",                "REAL    NULL");
            EnsureColumn(connection, "session_intervals", "peak_gpu_percent",               "REAL    NULL");
            EnsureColumn(connection, "session_intervals", "avg_gpu_dedicated_vram_bytes",   "INTEGER NULL");
            EnsureColumn(connection, "session_intervals", "peak_gpu_dedicated_vram_bytes",  "INTEGER NULL");
            EnsureColumn(connection, "session_intervals", "avg_gpu_shared_vram_bytes",      "INTEGER NULL");
            EnsureColumn(connection, "session_intervals", "peak_gpu_shared_vram_bytes",     "INTEGER NULL");

            // Runs after the column additions because it reads is_floating_enabled, which
            // EnsureColumn may have just added. It sets every project with the value 0 back to 1
            // once per database; the recorded name stops it from running on later opens, so a 0
            // saved after that point stays.
            ApplyOnce(connection, "floating_default_on", c =>
            {
                using var fix = c.CreateCommand();
                fix.CommandText = "UPDATE projects SET is_floating_enabled = 1 WHERE is_floating_enabled = 0";
                fix.ExecuteNonQuery();
            });

            // Reached only if every step above succeeded.
            _initialized = true;
        }
    }

    /// <summary>
    /// Looks up the name in schema_migrations, runs the action only when no row is found, then
    /// records the name with the current UTC time in round-trip "O" format. The action and the
    /// insert are separate statements, so if the insert fails the action runs again on the next
    /// initialization and has to give the same result when repeated.
    /// </summary>
    private static void ApplyOnce(SqliteConnection conn, string name, Action<SqliteConnection> action)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT 1 FROM schema_migrations WHERE name = $name";
            check.Parameters.AddWithValue("$name", name);
            // ExecuteScalar returns null when the SELECT matches no row, which means this fix has
            // not been applied yet.
            if (check.ExecuteScalar() is not null) return;
        }
        action(conn);
        using var insert = conn.CreateCommand();
        insert.CommandText = "INSERT INTO schema_migrations(name, applied_at) VALUES($name, $now)";
        insert.Parameters.AddWithValue("$name", name);
        insert.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        insert.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string definition)
    {
        var exists = false;
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "PRAGMA table_info(" + table + ");";
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (exists)
        {
            return;
        }

        using var alter = conn.CreateCommand();
        // Definition text is appended as given, so it must be a valid SQLite column definition,
        // including a default whenever it says NOT NULL.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// WAL journal mode is stored in the database file itself, so once it is set, later connections
    /// open the file in WAL mode. The CHECK (id = 1) on app_settings allows at most one settings
    /// row. These tables and indexes are created only when absent; newer columns reach older files
    /// through EnsureColumn.
    /// </summary>
    private const string SchemaSql = @"
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous  = NORMAL;
        PRAGMA foreign_keys = ON;

        CREATE TABLE IF NOT EXISTS app_settings (
            id                       INTEGER PRIMARY KEY CHECK (id = 1),
            theme                    INTEGER NOT NULL,
            preferred_shell          INTEGER NOT NULL,
            git_bash_override        TEXT    NULL,
            monitoring_interval_ms   INTEGER NOT NULL,
            minimize_to_tray         INTEGER NOT NULL,
            accent_tint              INTEGER NOT NULL DEFAULT 0,
            language                 INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE IF NOT EXISTS projects (
            id                      TEXT PRIMARY KEY,
            name                    TEXT NOT NULL,
            directory               TEXT NOT NULL,
            launch_command          TEXT NOT NULL,
            shell                   INTEGER NOT NULL,
            environment_overrides   TEXT NOT NULL DEFAULT '{}',
            throttling_profile      TEXT NULL,
            notes                   TEXT NULL,
            created_at              TEXT NOT NULL,
            updated_at              TEXT NOT NULL,
            last_run_at             TEXT NULL,
            allow_internet          INTEGER NOT NULL DEFAULT 1,
            is_floating_enabled     INTEGER NOT NULL DEFAULT 1,
            git_client              INTEGER NOT NULL DEFAULT 0,
            web_server_profile      TEXT NULL,
            dependencies            TEXT NULL
        );

        CREATE TABLE IF NOT EXISTS schema_migrations (
            name        TEXT PRIMARY KEY,
            applied_at  TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS sessions (
            id                  TEXT PRIMARY KEY,
            project_id          TEXT NULL,
            display_name        TEXT NOT NULL,
            request_json        TEXT NOT NULL,
            started_at          TEXT NOT NULL,
            exited_at           TEXT NULL,
            exit_code           INTEGER NULL,
            applied_profile     TEXT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_sessions_project_id ON sessions(project_id);
        CREATE INDEX IF NOT EXISTS idx_sessions_started_at ON sessions(started_at);
    ";
}
