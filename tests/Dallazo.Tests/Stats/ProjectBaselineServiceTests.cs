using Dallazo.Core.Models;
using Dallazo.Core.Stats;

namespace Dallazo.Tests.Stats;

public sealed class ProjectBaselineServiceTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly Guid _project = Guid.NewGuid();
    private readonly InMemorySessionStore _sessions = new();
    private readonly InMemoryIntervalStore _intervals = new();

    private ProjectBaselineService Service() =>
        new(_sessions, new InMemoryAnomalyStore(), _intervals, new FixedClock(Now));

    private async Task SavePriorsAsync(params double[] cpu)
    {
        for (var i = 0; i < cpu.Length; i++)
            await _sessions.SaveAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), cpu[i]));
    }

    [Fact]
    public async Task DoubledCpuIsARegressionDrivenByCpu()
    {
        await SavePriorsAsync(30, 31, 29, 30.5, 29.5, 30);
        await _sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 60));

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(ProjectHealthStatus.Regression, health.Status);
        Assert.Equal(AnomalyMetric.Cpu, health.Impacts[0].Metric);
        Assert.Equal(60, health.LatestCpuPercent);
        Assert.True(health.CpuDeltaPercent > 90);
        Assert.True(health.Rollup!.RegressionCount >= 1);
        Assert.NotNull(health.ConfidenceReport);
    }

    [Fact]
    public async Task RunLikeItsPriorsIsStable()
    {
        await SavePriorsAsync(30, 31, 29, 30.5, 29.5, 30);
        await _sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 30.5));

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(ProjectHealthStatus.Stable, health.Status);
        Assert.Equal(0, health.Rollup!.RegressionCount + health.Rollup.WatchCount);
    }

    [Fact]
    public async Task SingleRunIsTheFirstRunBaseline()
    {
        await _sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 42));

        var summary = await Service().GetSummaryAsync(_project);

        Assert.Equal(ProjectHealthStatus.Baseline, summary!.Health!.Status);
        Assert.Equal(0, summary.Health.WindowCount);
        Assert.Equal(42, summary.Health.LatestCpuPercent);
        Assert.Empty(summary.Health.Impacts);
    }

    [Fact]
    public async Task RunWithOnlyIntervalRowsIsScoredFromSynthesizedAggregates()
    {
        for (var i = 0; i < 6; i++)
        {
            var prior = Runs.Run(_project, Now.AddDays(-(i + 1)), 30 + i % 2);
            await _sessions.SaveAsync(prior);
            await SaveIntervalsAsync(prior, 30 + i % 2);
        }
        var target = Runs.Run(_project, Now.AddHours(-1), 0) with { Aggregates = null };
        await _sessions.SaveAsync(target);
        await SaveIntervalsAsync(target, 60);

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(ProjectHealthStatus.Regression, health.Status);
        Assert.Equal(AnomalyMetric.Cpu, health.Impacts[0].Metric);
        Assert.Equal(60, health.LatestCpuPercent);
        Assert.Equal(5, health.Selection!.EligibleCount); // the sixth is past the 5-day primary window
    }

    // Ten one-minute rows at a steady CPU, as the monitor records them.
    private async Task SaveIntervalsAsync(Dallazo.Core.Sessions.PersistedSession run, double cpu)
    {
        for (var i = 0; i < 10; i++)
        {
            await _intervals.SaveAsync(new SessionIntervalSnapshot(
                Guid.NewGuid(), run.Id, run.StartedAt.AddMinutes(i), 60, 60,
                AvgCpuPercent: cpu, PeakCpuPercent: cpu + 10,
                AvgMemoryBytes: 500L * 1024 * 1024, PeakMemoryBytes: 510L * 1024 * 1024,
                AvgCpuCoresUsed: null, PeakCpuCoresUsed: null, AvgCpuFrequencyMhz: null, PeakCpuFrequencyMhz: null,
                AvgDiskReadBps: 1000, PeakDiskReadBps: 1000, AvgDiskWriteBps: 1000, PeakDiskWriteBps: 1000,
                AvgNetSentBps: 2000, PeakNetSentBps: 2000, AvgNetReceivedBps: 2000, PeakNetReceivedBps: 2000));
        }
    }

    [Fact]
    public async Task DoubledVramIsScoredOnlyWhenAskedFor()
    {
        const long gb = 1024L * 1024 * 1024;
        for (var i = 0; i < 5; i++)
            await _sessions.SaveAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), 30, vramBytes: gb));
        await _sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 30, vramBytes: 2 * gb));

        var without = (await Service().GetSummaryAsync(_project))!.Health!;
        var with = (await Service().GetSummaryAsync(_project, scoreGpuVram: true))!.Health!;

        Assert.Equal(ProjectHealthStatus.Stable, without.Status);
        Assert.Null(without.VramDeltaPercent);
        Assert.Equal(ProjectHealthStatus.Regression, with.Status);
        Assert.Equal(AnomalyMetric.GpuDedicatedVram, with.Impacts[0].Metric);
        Assert.Equal(100, with.VramDeltaPercent!.Value, 3);
        Assert.Equal(2 * gb, with.LatestVramBytes);
    }
}
