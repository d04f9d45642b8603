/*
 * Reads and writes the application settings as one SQLite row, with Map and SaveAsync matching
 * column for column. Enums are stored as their integer values, flags as 1 or 0, and the monitoring
 * interval as whole milliseconds.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Application settings as the single <c>app_settings</c> row (id 1). Until the first save there is
/// no row and <see cref="AppSettings.Default"/> is returned; every save writes all columns, so the
/// model's values win over the column defaults (is_pro_dev_override defaults to 1 in the schema).
/// </summary>
public sealed class SqliteSettingsStore : ISettingsStore
{
    /// <summary>
    /// Each name needs a matching $name binding in SaveAsync and a read in Map. id is listed so
    /// that the shared upsert can insert it and detect the conflict on row 1.
    /// </summary>
    private static readonly string[] Columns =
    [
        "id", "theme", "preferred_shell", "git_bash_override", "monitoring_interval_ms", "minimize_to_tray",
        "accent_tint", "language", "show_floating_terminal_alongside", "is_pro_dev_override",
        "deleted_project_retention_days", "is_sidebar_collapsed", "update_manifest_url",
        "auto_update_check_enabled", "show_gpu_stats", "gaming_overlay_style", "gaming_overlay_opacity",
        "overlay_font_scale_percent", "gaming_overlay_show_fps",
    ];

    /// <summary>
    /// Built once for the type. From the second save onward, the id conflict on row 1 turns the
    /// insert into an update of every other column.
    /// </summary>
    private static readonly string SaveSql = SqliteStoreExtensions.UpsertSql("app_settings", Columns);

    private readonly SqliteDatabase _database;

    public SqliteSettingsStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// The WHERE clause matches at most one row, so before the first save ReadAllAsync returns an
    /// empty list and the default is used.
    /// </summary>
    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM app_settings WHERE id = 1";
        var rows = await command.ReadAllAsync(Map, cancellationToken).ConfigureAwait(false);
        return rows.Count > 0 ? rows[0] : AppSettings.Default;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        await using var connection = _database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = SaveSql;
        // The id is always 1, so every save targets the same row however often it runs.
        command.Bind("$id", 1);
        command.Bind("$theme", settings.Theme);
        command.Bind("$preferred_shell", settings.PreferredShell);
        command.Bind("$git_bash_override", settings.GitBashOverride);
        // The cast truncates to whole milliseconds; for example, 1500.7 ms is stored as 1500 and
        // read back through TimeSpan.FromMilliseconds as 1500 ms.
        command.Bind("$monitoring_interval_ms", (long)settings.MonitoringInterval.TotalMilliseconds);
        command.Bind("$minimize_to_tray", settings.MinimizeToTray);
        command.Bind("$accent_tint", settings.AccentTint);
        command.Bind("$language", settings.Language);
        command.Bind("$show_floating_terminal_alongside", settings.ShowFloatingTerminalAlongside);
        command.Bind("$is_pro_dev_override", settings.IsProDevOverride);
        command.Bind("$deleted_project_retention_days", settings.DeletedProjectRetentionDays);
        command.Bind("$is_sidebar_collapsed", settings.IsSidebarCollapsed);
        command.Bind("$update_manifest_url", settings.UpdateManifestUrl);
        command.Bind("$auto_update_check_enabled", settings.AutoUpdateCheckEnabled);
        command.Bind("$show_gpu_stats", settings.ShowGpuStats);
        command.Bind("$gaming_overlay_style", settings.GamingOverlayStyle);
        command.Bind("$gaming_overlay_opacity", settings.GamingOverlayOpacity);
        command.Bind("$overlay_font_scale_percent", settings.OverlayFontScalePercent);
        command.Bind("$gaming_overlay_show_fps", settings.GamingOverlayShowFps);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each enum is cast straight from its stored integer, which is the inverse of the
    /// Convert.ToInt64 in Bind. Booleans are true for any non-zero value. monitoring_interval_ms is
    /// read as nullable and then unwrapped, so a NULL there throws instead of producing a setting.
    /// </summary>
    private static AppSettings Map(SqliteDataReader r) => new(
        Theme: (ThemeMode)r.GetInt32("theme"),
        PreferredShell: (ShellKind)r.GetInt32("preferred_shell"),
        GitBashOverride: r.GetStringOrNull("git_bash_override"),
        MonitoringInterval: TimeSpan.FromMilliseconds(r.GetInt64OrNull("monitoring_interval_ms")!.Value),
        MinimizeToTray: r.GetBool("minimize_to_tray"),
        AccentTint: (AccentTint)r.GetInt32("accent_tint"),
        Language: (AppLanguage)r.GetInt32("language"),
        ShowFloatingTerminalAlongside: r.GetBool("show_floating_terminal_alongside"),
        IsProDevOverride: r.GetBool("is_pro_dev_override"),
        DeletedProjectRetentionDays: r.GetInt32("deleted_project_retention_days"),
        IsSidebarCollapsed: r.GetBool("is_sidebar_collapsed"),
        // The column was added as NULL-able; a row saved before it existed keeps the default URL.
        UpdateManifestUrl: r.GetStringOrNull("update_manifest_url") ?? AppSettings.Default.UpdateManifestUrl,
        AutoUpdateCheckEnabled: r.GetBool("auto_update_check_enabled"),
        ShowGpuStats: r.GetBool("show_gpu_stats"),
        GamingOverlayStyle: (GamingOverlayStyle)r.GetInt32("gaming_overlay_style"),
        GamingOverlayOpacity: r.GetInt32("gaming_overlay_opacity"),
        OverlayFontScalePercent: r.GetInt32("overlay_font_scale_percent"),
        GamingOverlayShowFps: r.GetBool("gaming_overlay_show_fps"));
}
