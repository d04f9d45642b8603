/*
 * Runs the long-term trend, branch comparison, selected-run comparison and usage/achievement
 * services over the SQLite stores of the desktop test host. Sessions are built with Runs.Run and
 * saved first, then each service is asked for its result. Only the streak test places runs
 * relative to the fixed clock; the other tests date their runs from the real current time.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Stats;
using Dallazo.Tests.Desktop;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Stats;

/// <summary>The stats services and the SQLite stores as the program joins them; the clock is fixed for the streak.</summary>
public sealed class OtherStatsServicesTests() : DesktopTestHost("stats", s => s.AddSingleton<ISystemClock>(new FixedClock(StreakNow)))
{
    /// <summary>
    /// Registered as the host's clock, so the streak is counted from this instant.
    /// </summary>
    private static readonly DateTimeOffset StreakNow = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly Guid _project = Guid.NewGuid();
    private ISessionStore Sessions => _provider.GetRequiredService<ISessionStore>();

    [Fact]
    public async Task RisingDailyCpuGivesARisingLongTermTrend()
    {
        // Day 0 is newest at 40% and day 9 oldest at 22%, so CPU climbs 2 points a day toward the
        // present.
        var now = DateTimeOffset.UtcNow;
        for (var day = 0; day < 10; day++)
            await Sessions.SaveAsync(Runs.Run(_project, now.AddDays(-day).AddMinutes(-20), 40 - 2 * day));

        var trend = (await _provider.GetRequiredService<IProjectLongTermTrendService>().GetTrendAsync(_project))!;

        Assert.True(trend.TrendFired);
        var cpu = Assert.Single(trend.Trends, t => t.Metric == AnomalyMetric.Cpu);
        Assert.Equal(LongTermTrendDirection.StrongIncrease, cpu.Direction);
    }

    [Fact]
    public async Task FeatureBranchWithDoubledCpuIsARegression()
    {
        var start = DateTimeOffset.UtcNow.AddDays(-2);
        for (var i = 0; i < 3; i++)
        {
            // Main runs at 30, 31, 32% in hours 0 to 2 and feature at 60, 61, 62% in hours 10 to
            // 12, roughly double.
            await Sessions.SaveAsync(Runs.Run(_project, start.AddHours(i), 30 + i, branch: "main"));
            await Sessions.SaveAsync(Runs.Run(_project, start.AddHours(10 + i), 60 + i, branch: "feature"));
        }
        var service = _provider.GetRequiredService<IProjectBranchComparisonService>();

        var comparison = (await service.CompareAsync(_project, "main", "feature"))!;

        // The test expects both branches, in this order.
        Assert.Equal(new[] { "feature", "main" }, await service.GetKnownBranchesAsync(_project));
        Assert.True(comparison.HasEnoughData);
        Assert.Equal(ProjectHealthStatus.Regression, comparison.Health.Status);
        Assert.Equal(AnomalyMetric.Cpu, comparison.Health.Impacts[0].Metric);
        // Three runs on each branch give a window count of three.
        Assert.Equal(3, comparison.Health.WindowCount);
    }

    [Fact]
    public async Task SelectedRunsWithRisingCpuCompareAsRegressing()
    {
        var start = DateTimeOffset.UtcNow.AddDays(-5);
        var ids = new List<Guid>();
        for (var i = 0; i < 5; i++)
        {
            // CPU goes 20, 30, 40, 50, 60% over five consecutive days, tripling from first to
            // last.
            var run = Runs.Run(_project, start.AddDays(i), 20 + 10 * i);
            ids.Add(run.Id);
            await Sessions.SaveAsync(run);
        }

        var result = await _provider.GetRequiredService<ISessionComparisonService>().GetComparisonAsync(_project, ids);

        Assert.Equal(ComparisonTrend.Regressing, result!.OverallTrend);
        Assert.Equal(AnomalyMetric.Cpu, result.OverallDriver);
        Assert.Equal(ComparisonImpactLevel.Significant, result.ImpactLevel);
        // Every run carries aggregates from Runs, so all five are expected to score.
        Assert.Equal(5, result.ScoreableCount);
    }

    [Fact]
    public async Task RunsOnConsecutiveDaysMakeAStreakAndUnlockItsAchievement()
    {
        // One run an hour before StreakNow on today and each of the two previous days makes three
        // consecutive days.
        for (var day = 0; day < 3; day++)
            await Sessions.SaveAsync(Runs.Run(_project, StreakNow.AddDays(-day).AddHours(-1), 10));
        var stats = _provider.GetRequiredService<IStatsService>();

        var usage = await stats.GetUsageStatsAsync();
        var board = await stats.GetAchievementBoardAsync();

        Assert.Equal(3, usage.CurrentStreak);
        Assert.Equal(3, usage.LongestStreak);
        Assert.True(board.Items.Single(a => a.Code == AchievementCode.Streak3Days).IsUnlocked);
        Assert.False(board.Items.Single(a => a.Code == AchievementCode.Streak7Days).IsUnlocked);
        // The 30-day achievement is expected absent from the board, not merely locked as the 7-day
        // one is.
        Assert.DoesNotContain(board.Items, a => a.Code == AchievementCode.Streak30Days);
    }
}
