/*
 * Tests the SQLite stores and the settings service directly, each over a fresh database file in
 * its own temp folder. Projects are checked for soft delete, lookup by directory and sweeping;
 * sessions for newest-first loading, range loading, orphan recovery, lifetime stats, health
 * exclusion and pruning. Interval rows, anomalies and peak snapshots are checked for round trips
 * and for what loads with a session. Dispose clears the SQLite connection pools before deleting
 * the folder.
 */
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;
using Dallazo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Dallazo.Tests.Storage;

/// <summary>Each test gets its own database file in a temp folder.</summary>
public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// A +2 hour offset; DateTimeOffset equality compares the instant, so round-tripped times pass
    /// even if their offset changes.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 9, 0, 0, TimeSpan.FromHours(2));

    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-db-").FullName;
    private readonly SqliteDatabase _db;

    public StoreTests() => _db = new SqliteDatabase(Path.Combine(_dir, "dallazo.db"));

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make deleting the folder
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Sets the fields the round-trip assertion reads back: shell, environment, throttling,
    /// dependency and creation time.
    /// </summary>
    private static Project NewProject(string directory) => Project.NewDraft("web") with
    {
        Directory = directory,
        Shell = ShellKind.PowerShell,
        EnvironmentOverrides = new Dictionary<string, string> { ["PORT"] = "5173" },
        Throttling = ThrottlingProfile.Low,
        Dependencies = [ProjectDependency.Redis("cache", required: true)],
        CreatedAt = T0,
    };

    /// <summary>
    /// A session is closed with exit code 0 when an exit time is given, and left open with no exit
    /// code otherwise.
    /// </summary>
    private static PersistedSession NewSession(Guid projectId, DateTimeOffset startedAt, DateTimeOffset? exitedAt) => new(
        Guid.NewGuid(), "npm run dev",
        new LaunchRequest("npm", ["run", "dev"], "/src/web", null, null, false, true, LaunchSource.Cli),
        startedAt, exitedAt, exitedAt is null ? null : 0, ThrottlingProfile.Medium, projectId);

    [Fact]
    public async Task SoftDeletedProjectIsHiddenFoundByDirectoryAndSwept()
    {
        var store = new SqliteProjectStore(_db);
        var kept = NewProject("/src/web");
        var gone = NewProject("/src/old");
        await store.SaveAsync(kept);
        await store.SaveAsync(gone);

        await store.SoftDeleteAsync(gone.Id, T0);

        var loaded = Assert.Single(await store.LoadAllAsync());
        // Low throttling reads back as one CPU core; the interval of 5 is not set by NewProject.
        Assert.Equal((kept.Id, ShellKind.PowerShell, "5173", 1, 5), (loaded.Id, loaded.Shell, loaded.EnvironmentOverrides["PORT"], loaded.Throttling.CpuCores, loaded.IntervalSnapshotSeconds));
        Assert.Equal(ProjectDependency.Redis("cache", true), Assert.Single(loaded.Dependencies!));
        Assert.Equal(T0, loaded.CreatedAt);
        // GetAsync hides a soft-deleted project while GetAnyAsync still returns it.
        Assert.Null(await store.GetAsync(gone.Id));
        Assert.NotNull(await store.GetAnyAsync(gone.Id));
        Assert.Equal(gone.Id, await store.FindDeletedIdByDirectoryAsync("/src/old"));
        // Only a soft-deleted project is found by its directory; the live one gives null.
        Assert.Null(await store.FindDeletedIdByDirectoryAsync("/src/web"));

        // Sweeping a day after the deletion removes the deleted project and keeps the live one.
        await store.SweepDeletedAsync(T0.AddDays(1));
        Assert.Null(await store.GetAnyAsync(gone.Id));
        Assert.NotNull(await store.GetAsync(kept.Id));
    }

    [Fact]
    public async Task SessionsComeNewestFirstAndOpenOnesAreRecoveredAsOrphaned()
    {
        var store = new SqliteSessionStore(_db);
        var projectId = Guid.NewGuid();
        var oldest = NewSession(projectId, T0, T0.AddMinutes(10)) with
        {
            Aggregates = new SessionAggregateStats(12, 80.5, 40, 75, 2_000_000, 1_000_000, null, null, null, null,
                null, 300, null, null, LaunchDetectionMethod: LaunchDetectionMethod.PortBind, GpuAdapterName: "gpu0"),
            GitBranch = "main",
        };
        var middle = NewSession(projectId, T0.AddHours(1), T0.AddHours(1).AddMinutes(5)) with { ExitCode = 3 };
        var open = NewSession(projectId, T0.AddHours(2), null) with { DisplayName = null };
        // Saved out of start order, so the ordering asserted below comes from the store.
        foreach (var s in new[] { middle, open, oldest })
            await store.SaveAsync(s);

        // The two newest by start time are open at T0 + 2 h and middle at T0 + 1 h.
        var latestTwo = await store.LoadForProjectAsync(projectId, limit: 2);
        Assert.Equal([open.Id, middle.Id], latestTwo.Select(s => s.Id));
        Assert.Null(latestTwo[0].DisplayName);
        Assert.Null(latestTwo[0].Aggregates);

        // A window from T0 to T0 + 30 minutes holds only the oldest session.
        var first = (await store.LoadForRangeAsync(T0, T0.AddMinutes(30))).Single();
        Assert.Equal(oldest.Aggregates, first.Aggregates);
        Assert.Equal(("main", 0, "dev", "Medium (2 cores / 1 GB)"), (first.GitBranch, first.ExitCode, first.Request.Arguments[1], first.AppliedProfile.Name));

        // The one open session is closed at the given time and flagged as orphaned.
        Assert.Equal(1, await store.RecoverOrphanedSessionsAsync(T0.AddHours(3)));
        var recovered = (await store.LoadRecentAsync(1)).Single();
        Assert.Equal((open.Id, true, T0.AddHours(3)), (recovered.Id, recovered.WasOrphaned, recovered.ExitedAt!.Value));

        // Orphaned and a non-zero exit count as failed: 10 + 5 + 60 minutes over three sessions.
        var stats = await store.GetLifetimeStatsAsync();
        // Only the oldest session ended with exit code 0 and was not orphaned.
        Assert.Equal((1, 2, TimeSpan.FromMinutes(75)), (stats.CompletedCount, stats.FailedCount, stats.TotalRuntime));

        await store.SetExcludedFromHealthAsync(middle.Id, true);
        Assert.True((await store.LoadAllAsync()).Single(s => s.Id == middle.Id).ExcludedFromHealth);
        // Oldest and middle started and ended before T0 + 2 h and are removed; open started at
        // that instant and stays.
        Assert.Equal(2, await store.PruneOlderThanAsync(T0.AddHours(2)));
        Assert.Equal(open.Id, Assert.Single(await store.LoadAllAsync()).Id);
    }

    [Fact]
    public async Task IntervalsLoadForASetOfSessionsAndGoWithTheirSession()
    {
        var sessions = new SqliteSessionStore(_db);
        var store = new SqliteSessionIntervalStore(_db);
        var a = NewSession(Guid.NewGuid(), T0, T0.AddHours(1));
        var b = NewSession(Guid.NewGuid(), T0, T0.AddHours(1));
        var c = NewSession(Guid.NewGuid(), T0, T0.AddHours(1));
        foreach (var s in new[] { a, b, c })
        {
            await sessions.SaveAsync(s);
            await store.SaveAsync(new SessionIntervalSnapshot(Guid.NewGuid(), s.Id, T0, 60, 60, 12.5, 30, 100, 200,
                0.5, 1.5, 2400, 3600, null, null, null, null, null, null, null, null, AvgGpuPercent: 7));
        }

        // Asks for a and c only, so b's row is left out.
        var rows = await store.LoadForSessionsAsync([a.Id, c.Id]);
        // Row order is not fixed by the test, so both sides are sorted before comparing.
        Assert.Equal(new[] { a.Id, c.Id }.Order(), rows.Select(r => r.SessionId).Order());
        // All three rows hold the same values, so whichever comes first will do.
        Assert.Equal((12.5, 3600L, 7.0), (rows[0].AvgCpuPercent, rows[0].PeakCpuFrequencyMhz!.Value, rows[0].AvgGpuPercent!.Value));

        await sessions.DeleteAsync(a.Id);
        // Deleting the session also removes its interval rows.
        Assert.Empty(await store.LoadForSessionAsync(a.Id));
    }

    [Fact]
    public async Task AnomaliesAndPeakSnapshotsRoundTrip()
    {
        var session = NewSession(Guid.NewGuid(), T0, null);
        await new SqliteSessionStore(_db).SaveAsync(session);
        var anomalies = new SqliteAnomalyStore(_db);
        // Builds a critical GPU spike at T0 plus the given minute.
        Anomaly At(int minute) => new(Guid.NewGuid(), session.Id, session.ProjectId!.Value, AnomalyKind.Spike,
            AnomalyMetric.GpuPercent, T0.AddMinutes(minute), AnomalySeverity.Critical, 3.2, 95, null, "95 vs 40", "{}");
        var early = At(1);
        var late = At(2);
        // Saved late before early, so the orderings below come from the store.
        await anomalies.SaveAsync(late);
        await anomalies.SaveAsync(early);

        // By project the newest comes first, so a limit of 1 gives late; by session the order is
        // oldest first.
        Assert.Equal(late, Assert.Single(await anomalies.LoadForProjectAsync(session.ProjectId!.Value, limit: 1)));
        Assert.Equal([early, late], await anomalies.LoadForSessionAsync(session.Id));
        Assert.Equal(late, (await anomalies.LoadRecentAsync(5))[0]);

        var peaks = new SqlitePeakSnapshotStore(_db);
        // One stderr log line and a raw window with one CPU and one memory sample.
        var payload = new PeakSnapshotPayload(PeakSnapshotPayload.CurrentSchema,
            [new LogEntry(T0, LogStream.StdErr, "out of memory")], [], [],
            new PeakRawWindow(T0, 1, [99.5], [1024], [], [], [], []));
        await peaks.SaveAsync(new PeakSnapshot(Guid.NewGuid(), session.Id, T0, PeakTriggerMetric.Memory, 99.5, 90, 4, payload));

        var peak = Assert.Single(await peaks.LoadForSessionAsync(session.Id));
        Assert.Equal((PeakTriggerMetric.Memory, 4, "out of memory", 1024L), (peak.TriggerMetric, peak.HeldSeconds, peak.Payload.LogTail[0].Text, peak.Payload.RawWindow.MemoryBytes[0]));
        // Counts peak snapshots across all sessions.
        Assert.Equal(1, await peaks.CountAllAsync());
    }

    [Fact]
    public async Task SettingsServiceRaisesChangedWithTheSavedValues()
    {
        var service = new SettingsService(new SqliteSettingsStore(_db));
        // An empty store gives the default settings.
        Assert.Equal(AppSettings.Default, service.Current);
        AppSettings? raised = null;
        service.Changed += (_, s) => raised = s;

        // The update transforms the current settings, saves them, then raises Changed with the
        // result.
        await service.UpdateAsync(s => s with { Language = AppLanguage.French, MonitoringInterval = TimeSpan.FromMilliseconds(250) });

        Assert.Equal(AppLanguage.French, raised?.Language);
        Assert.Equal(raised, service.Current);
        // A fresh service reads the saved row; the schema's default of 1 for is_pro_dev_override
        // never reaches it because the store writes the model's value.
        var reloaded = new SettingsService(new SqliteSettingsStore(_db)).Current;
        Assert.Equal(raised, reloaded);
        Assert.False(reloaded.IsProDevOverride);
    }
}
