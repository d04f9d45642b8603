/*
 * Stores project definitions in SQLite with soft deletion. SaveAsync upserts every field, writing
 * nested settings such as environment overrides, throttling and the optional profiles as JSON
 * text, and always clears deleted_at. LoadAllAsync and GetAsync skip soft-deleted rows,
 * GetAnyAsync does not, and Map turns each row back into a Project. Removal has two stages:
 * SoftDeleteAsync stamps a time, FindDeletedIdByDirectoryAsync can find such a row by folder, and
 * SweepDeletedAsync or HardDeleteAsync deletes rows for good. Every method opens and disposes its
 * own connection.
 */
using System.Text.Json;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Projects in the <c>projects</c> table. Deleting is soft (<c>deleted_at</c> is stamped) until
/// <see cref="SweepDeletedAsync"/> removes the row; saving a project clears the stamp, which is how
/// a soft-deleted project found by its directory is brought back.
/// </summary>
public sealed class SqliteProjectStore : IProjectStore
{
    /// <summary>
    /// Order here drives the generated upsert; each entry needs a $-named Bind in SaveAsync and,
    /// except deleted_at, a read in Map.
    /// </summary>
    private static readonly string[] Columns =
    [
        "id", "name", "directory", "launch_command", "shell", "environment_overrides",
        "throttling_profile", "notes", "created_at", "updated_at", "last_run_at", "allow_internet",
        "is_floating_enabled", "git_client", "web_server_profile", "dependencies", "container_profile",
        "interval_snapshot_seconds", "linked_compose_service", "include_gpu", "score_gpu_vram",
        "score_gpu_usage", "runtime", "score_private_memory", "deleted_at",
    ];

    private static readonly string SaveSql = SqliteStoreExtensions.UpsertSql("projects", Columns);

    private readonly SqliteDatabase _database;

    public SqliteProjectStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Soft-deleted projects are filtered out and the rest come back in creation order.
    /// </summary>
    public Task<IReadOnlyList<Project>> LoadAllAsync(CancellationToken cancellationToken = default) =>
        QueryAsync("SELECT * FROM projects WHERE deleted_at IS NULL ORDER BY created_at", null, cancellationToken);

    public async Task<Project?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await QueryAsync("SELECT * FROM projects WHERE id = $id AND deleted_at IS NULL", id, cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Unlike GetAsync, this also returns a soft-deleted project, so one whose row is still waiting
    /// to be swept can be read.
    /// </summary>
    public async Task<Project?> GetAnyAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await QueryAsync("SELECT * FROM projects WHERE id = $id", id, cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    public async Task SaveAsync(Project project, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = SaveSql;
        command.Bind("$id", project.Id);
        command.Bind("$name", project.Name);
        command.Bind("$directory", project.Directory);
        command.Bind("$launch_command", project.LaunchCommand);
        command.Bind("$shell", project.Shell);
        // Overrides and throttling are serialized even when empty, while the optional profiles
        // below store NULL when absent so Map can hand back null for them.
        command.Bind("$environment_overrides", JsonSerializer.Serialize(project.EnvironmentOverrides));
        command.Bind("$throttling_profile", JsonSerializer.Serialize(project.Throttling));
        command.Bind("$notes", project.Notes);
        command.Bind("$created_at", project.CreatedAt);
        command.Bind("$updated_at", project.UpdatedAt);
        command.Bind("$last_run_at", project.LastRunAt);
        command.Bind("$allow_internet", project.AllowInternet);
        command.Bind("$is_floating_enabled", project.IsFloatingEnabled);
        command.Bind("$git_client", project.GitClient);
        command.Bind("$web_server_profile", project.WebServer is null ? null : JsonSerializer.Serialize(project.WebServer));
        command.Bind("$dependencies", project.Dependencies is null ? null : JsonSerializer.Serialize(project.Dependencies));
        command.Bind("$container_profile", project.Container is null ? null : JsonSerializer.Serialize(project.Container));
        command.Bind("$interval_snapshot_seconds", project.IntervalSnapshotSeconds);
        command.Bind("$linked_compose_service", project.LinkedComposeService);
        command.Bind("$include_gpu", project.IncludeGpu);
        command.Bind("$score_gpu_vram", project.ScoreGpuVram);
        command.Bind("$score_gpu_usage", project.ScoreGpuUsage);
        command.Bind("$runtime", project.Runtime is null ? null : JsonSerializer.Serialize(project.Runtime));
        command.Bind("$score_private_memory", project.ScorePrivateMemory);
        // Binding NULL on every save is what undeletes a soft-deleted project whose id is saved
        // again.
        command.Bind("$deleted_at", null);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only stamps deleted_at; the row stays, hidden from LoadAllAsync and GetAsync, until it is
    /// swept or hard-deleted.
    /// </summary>
    public Task SoftDeleteAsync(Guid id, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken = default) =>
        ExecuteAsync("UPDATE projects SET deleted_at = $at WHERE id = $id", id, deletedAtUtc, cancellationToken);

    public Task HardDeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM projects WHERE id = $id", id, null, cancellationToken);

    public async Task<Guid?> FindDeletedIdByDirectoryAsync(string directory, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        // The most recently deleted match wins when the same folder was removed more than once.
        command.CommandText = "SELECT id FROM projects WHERE deleted_at IS NOT NULL AND directory = $directory " +
                              "ORDER BY deleted_at DESC LIMIT 1";
        command.Bind("$directory", directory);
        // Ids are read back as text; when no soft-deleted row matches, the scalar is not a string
        // and the method returns null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string id
            ? Guid.Parse(id)
            : null;
    }

    /// <summary>
    /// Removes only rows soft-deleted before the cutoff: with a cutoff thirty days ago, a project
    /// deleted forty days ago is removed, one deleted ten days ago stays, and live projects are
    /// never touched.
    /// </summary>
    public Task SweepDeletedAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM projects WHERE deleted_at IS NOT NULL AND deleted_at < $at", null, cutoffUtc, cancellationToken);

    /// <summary>
    /// Shared by the three write paths that take an id or a time: both parameters are bound on
    /// every call, with null for whichever one the SQL does not use.
    /// </summary>
    private async Task ExecuteAsync(string sql, Guid? id, DateTimeOffset? at, CancellationToken cancellationToken)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Bind("$id", id);
        command.Bind("$at", at);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds $id as null for LoadAllAsync, whose SQL has no id; the single-project lookups take the
    /// first row, or null when none matches.
    /// </summary>
    private async Task<IReadOnlyList<Project>> QueryAsync(string sql, Guid? id, CancellationToken cancellationToken)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Bind("$id", id);
        return await command.ReadAllAsync(Map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shell and git client come back by casting stored integers, a NULL overrides column becomes
    /// an empty dictionary, and the optional profiles stay null when their column is NULL,
    /// mirroring SaveAsync; deleted_at is not read.
    /// </summary>
    private static Project Map(SqliteDataReader r) => new(
        Id: r.GetGuid("id"),
        Name: r.GetString("name"),
        Directory: r.GetString("directory"),
        LaunchCommand: r.GetString("launch_command"),
        Shell: (ShellKind)r.GetInt32("shell"),
        EnvironmentOverrides: r.GetJsonOrNull<Dictionary<string, string>>("environment_overrides")
                              ?? new Dictionary<string, string>(),
        // A profile column left NULL reads as the unrestricted default.
        Throttling: r.GetJsonOrNull<ThrottlingProfile>("throttling_profile") ?? ThrottlingProfile.Unlimited,
        Notes: r.GetStringOrNull("notes"),
        CreatedAt: r.GetTime("created_at"),
        UpdatedAt: r.GetTime("updated_at"),
        LastRunAt: r.GetTimeOrNull("last_run_at"),
        AllowInternet: r.GetBool("allow_internet"),
        IsFloatingEnabled: r.GetBool("is_floating_enabled"),
        GitClient: (GitClient)r.GetInt32("git_client"),
        WebServer: r.GetJsonOrNull<WebServerProfile>("web_server_profile"),
        Dependencies: r.GetJsonOrNull<List<ProjectDependency>>("dependencies"),
        Container: r.GetJsonOrNull<ContainerProfile>("container_profile"),
        IntervalSnapshotSeconds: r.GetInt32("interval_snapshot_seconds"),
        LinkedComposeService: r.GetStringOrNull("linked_compose_service"),
        IncludeGpu: r.GetBool("include_gpu"),
        ScoreGpuVram: r.GetBool("score_gpu_vram"),
        ScoreGpuUsage: r.GetBool("score_gpu_usage"),
        Runtime: r.GetJsonOrNull<RuntimeSelection>("runtime"),
        ScorePrivateMemory: r.GetBool("score_private_memory"));
}
