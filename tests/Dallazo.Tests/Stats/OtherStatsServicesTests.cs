using Dallazo.Core.Models;
using Dallazo.Core.Stats;

namespace Dallazo.Tests.Stats;

public sealed class OtherStatsServicesTests
{
    private readonly Guid _project = Guid.NewGuid();
    private readonly InMemorySessionStore _sessions = new();

    [Fact]
    public async Task RisingDailyCpuGivesARisingLongTermTrend()
    {
        var now = DateTimeOffset.UtcNow;
        for (var day = 0; day < 10; day++)
            await _sessions.SaveAsync(Runs.Run(_project, now.AddDays(-day).AddMinutes(-20), 40 - 2 * day));

        var trend = await new ProjectLongTermTrendService(new ProjectTrendService(_sessions), new InMemoryAnomalyStore())
            .GetTrendAsync(_project);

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
            await _sessions.SaveAsync(Runs.Run(_project, start.AddHours(i), 30 + i, branch: "main"));
            await _sessions.SaveAsync(Runs.Run(_project, start.AddHours(10 + i), 60 + i, branch: "feature"));
        }
        var service = new ProjectBranchComparisonService(_sessions);

        var comparison = await service.CompareAsync(_project, "main", "feature");

        Assert.Equal(new[] { "feature", "main" }, await service.GetKnownBranchesAsync(_project));
        Assert.True(comparison.HasEnoughData);
        Assert.Equal(ProjectHealthStatus.Regression, comparison.Health.Status);
        Assert.Equal(AnomalyMetric.Cpu, comparison.Health.Impacts[0].Metric);
        Assert.Equal(3, comparison.Health.WindowCount);
    }

    [Fact]
    public async Task SelectedRunsWithRisingCpuCompareAsRegressing()
    {
        var start = DateTimeOffset.UtcNow.AddDays(-5);
        var ids = new List<Guid>();
        for (var i = 0; i < 5; i++)
        {
            var run = Runs.Run(_project, start.AddDays(i), 20 + 10 * i);
            ids.Add(run.Id);
            await _sessions.SaveAsync(run);
        }

        var result = await new SessionComparisonService(_sessions, new InMemoryAnomalyStore(), new InMemoryIntervalStore())
            .GetComparisonAsync(_project, ids);

        Assert.Equal(ComparisonTrend.Regressing, result!.OverallTrend);
        Assert.Equal(AnomalyMetric.Cpu, result.OverallDriver);
        Assert.Equal(ComparisonImpactLevel.Significant, result.ImpactLevel);
        Assert.Equal(5, result.ScoreableCount);
    }

    [Fact]
    public async Task RunsOnConsecutiveDaysMakeAStreakAndUnlockItsAchievement()
    {
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
        for (var day = 0; day < 3; day++)
            await _sessions.SaveAsync(Runs.Run(_project, now.AddDays(-day).AddHours(-1), 10));
        var stats = new StatsService(_sessions, new InMemoryPeakSnapshotStore(), new FixedClock(now));

        var usage = await stats.GetUsageStatsAsync();
        var board = await stats.GetAchievementBoardAsync();

        Assert.Equal(3, usage.CurrentStreak);
        Assert.Equal(3, usage.LongestStreak);
        Assert.True(board.Items.Single(a => a.Code == AchievementCode.Streak3Days).IsUnlocked);
        Assert.False(board.Items.Single(a => a.Code == AchievementCode.Streak7Days).IsUnlocked);
        Assert.DoesNotContain(board.Items, a => a.Code == AchievementCode.Streak30Days);
    }
}
