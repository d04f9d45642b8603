/*
 * Stores 20-minute runs of one saved project at local noon on chosen days, refreshes the Stats
 * view model and checks its streaks, totals, personal records, streak calendar and achievements.
 * One test refreshes twice, with more runs in between, and expects only the achievements gained in
 * between to be flagged as just unlocked. The last test refreshes with nothing stored and expects
 * the empty state.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.ViewModels.Pages;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>The Stats page's view model over stored sessions, as the program composes it.</summary>
[Collection(DesktopCollection.Name)]
public sealed class StatsPageTests : DesktopTestHost
{
    public StatsPageTests()
        : base("stats")
    {
    }

    /// <summary>Stores a 20-minute run of <paramref name="project"/> at local noon <paramref name="daysAgo"/> days ago.</summary>
    private Task StoreRunAsync(Project project, int daysAgo, double peakCpu)
    {
        // DateTime.Today is local midnight, and building a DateTimeOffset from it takes the local
        // offset; noon keeps each run well inside its local day.
        var start = new DateTimeOffset(DateTime.Today.AddDays(-daysAgo).AddHours(12));
        return _provider.GetRequiredService<ISessionStore>().SaveAsync(new PersistedSession(
            Guid.NewGuid(), "npm run dev",
            new LaunchRequest("npm", ["run", "dev"], _dir, null, null, false, true, LaunchSource.Cli),
            start, start.AddMinutes(20), 0, ThrottlingProfile.Unlimited, project.Id,
            new SessionAggregateStats(60, peakCpu, 10, 20, 300L << 20, 200L << 20, null, null, null, null, null, null, null, null)));
    }

    /// <summary>
    /// The project is saved through ProjectManager and the saved project is returned, so runs use
    /// the Id it holds.
    /// </summary>
    private Task<Project> SaveProjectAsync()
        => _provider.GetRequiredService<ProjectManager>().SaveAsync(Project.NewDraft("web") with { Directory = _dir });

    [Fact]
    public Task ShowsTheStreakAndRecordsOfStoredSessions() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SaveProjectAsync();
        // Runs today, 1, 2 and 5 days ago give a current and longest streak of 3, one run today
        // and four runs in all, and 4 × 20 min = 80 min, shown as "1h 20m".
        foreach (var (daysAgo, cpu) in new[] { (0, 40.0), (1, 25.0), (2, 60.0), (5, 90.0) })
            await StoreRunAsync(project, daysAgo, cpu);
        var page = _provider.GetRequiredService<StatsPageViewModel>();

        await page.RefreshAsync();

        Assert.True(page.HasData);
        Assert.Equal((3, 3, 1, 4), (page.CurrentStreak, page.LongestStreak, page.SessionsToday, page.SessionsThisWeek));
        Assert.Equal("1h 20m", page.TotalRuntime);
        var record = Assert.Single(page.PersonalRecords);
        Assert.Equal("web", record.ProjectName);
        // The best peak is the lowest of 40, 25, 60 and 90, and the expected text is formatted
        // with the current culture, for example "25.0 %" or "25,0 %".
        Assert.Equal(25.0.ToString("0.0") + " %", record.BestPeakCpu);
        // Six days back, today, two days ahead: runs 5, 2 and 1 days ago, and today.
        Assert.Equal([false, true, false, false, true, true], page.StreakDays.Take(6).Select(d => d.IsPastActive));
        // Index 6 is today, so index 8 is two days ahead.
        Assert.True(page.StreakDays[6].IsToday);
        Assert.True(page.StreakDays[8].IsFuture);
        // Exactly one achievement group is expected in the Streak category.
        var streaks = Assert.Single(page.AchievementGroups, g => g.Category == AchievementCategory.Streak);
        Assert.True(Assert.Single(streaks.Achievements, a => a.Code == AchievementCode.Streak3Days).IsUnlocked);
    });

    [Fact]
    public Task OnlyAnAchievementUnlockedSinceTheLastRefreshPlaysItsConfetti() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SaveProjectAsync();
        // A single run today unlocks FirstSession on the first refresh, yet nothing is flagged as
        // just unlocked there.
        await StoreRunAsync(project, 0, 10);
        var page = _provider.GetRequiredService<StatsPageViewModel>();
        await page.RefreshAsync();
        Assert.DoesNotContain(page.AchievementGroups.SelectMany(g => g.Achievements), a => a.JustUnlocked);

        await StoreRunAsync(project, 1, 10);
        await StoreRunAsync(project, 2, 10);
        // The second refresh sees runs today, 1 and 2 days ago: three days in a row and 60 minutes
        // in all.
        await page.RefreshAsync();

        // Three days in a row, and three 20-minute runs make the first hour; the first run was already counted.
        var cards = page.AchievementGroups.SelectMany(g => g.Achievements).ToList();
        // The expected order is the order the cards appear in across the groups.
        Assert.Equal([AchievementCode.Streak3Days, AchievementCode.RuntimeOneHour], cards.Where(a => a.JustUnlocked).Select(a => a.Code));
        Assert.True(Assert.Single(cards, a => a.Code == AchievementCode.FirstSession).IsUnlocked);
    });

    [Fact]
    public Task WithNoStoredRunThePageIsEmpty() => HeadlessUi.RunAsync(async () =>
    {
        var page = _provider.GetRequiredService<StatsPageViewModel>();

        await page.RefreshAsync();

        // With no runs the page reports empty, and neither data nor personal records.
        Assert.True(page.IsEmpty);
        Assert.False(page.HasData);
        Assert.False(page.HasPersonalRecords);
    });
}
