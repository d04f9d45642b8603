/*
 * Drives the project baseline service over the SQLite session, interval and anomaly stores on a
 * fixed clock. Each test saves prior runs days before Now and a latest run an hour before it, then
 * reads the health from GetSummaryAsync and checks its status, leading impact and deltas. The
 * cases cover a CPU regression, a stable run, a lone first run, a run known only through interval
 * rows, a launch delta led by spike counts, and VRAM scored only on request.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Tests.Desktop;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Stats;

/// <summary>The baseline service and the SQLite stores as the program joins them, on a fixed clock.</summary>
public sealed class ProjectBaselineServiceTests() : DesktopTestHost("baseline", s => s.AddSingleton<ISystemClock>(new FixedClock(Now)))
{
    /// <summary>
    /// Fixed instant the host's clock returns; every run in this class is dated from it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly Guid _project = Guid.NewGuid();
    private ISessionStore Sessions => _provider.GetRequiredService<ISessionStore>();
    private ISessionIntervalStore Intervals => _provider.GetRequiredService<ISessionIntervalStore>();

    private IProjectBaselineService Service() => _provider.GetRequiredService<IProjectBaselineService>();

    /// <summary>
    /// Prior i starts i + 1 days before Now, so the first value given is the most recent prior.
    /// </summary>
    private async Task SavePriorsAsync(params double[] cpu)
    {
        for (var i = 0; i < cpu.Length; i++)
            await Sessions.SaveAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), cpu[i]));
    }

    [Fact]
    public async Task DoubledCpuIsARegressionDrivenByCpu()
    {
        // The priors average 180 / 6 = 30%, so the latest run at 60% is double its baseline.
        await SavePriorsAsync(30, 31, 29, 30.5, 29.5, 30);
        await Sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 60));

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(ProjectHealthStatus.Regression, health.Status);
        Assert.Equal(AnomalyMetric.Cpu, health.Impacts[0].Metric);
        Assert.Equal(60, health.LatestCpuPercent);
        // 60% against a 30% baseline is a 100% rise; the test only requires more than 90.
        Assert.True(health.CpuDeltaPercent > 90);
        Assert.True(health.Rollup!.RegressionCount >= 1);
        Assert.NotNull(health.ConfidenceReport);
    }

    [Fact]
    public async Task RunLikeItsPriorsIsStable()
    {
        await SavePriorsAsync(30, 31, 29, 30.5, 29.5, 30);
        // 30.5% against a 30% baseline is under a 2% change.
        await Sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 30.5));

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(ProjectHealthStatus.Stable, health.Status);
        Assert.Equal(0, health.Rollup!.RegressionCount + health.Rollup.WatchCount);
    }

    [Fact]
    public async Task SingleRunIsTheFirstRunBaseline()
    {
        // With no prior runs there is nothing to compare against, so the test expects no windows
        // and no impacts.
        await Sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 42));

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
            // Priors alternate 30% and 31% and each also gets ten interval rows at the same CPU.
            var prior = Runs.Run(_project, Now.AddDays(-(i + 1)), 30 + i % 2);
            await Sessions.SaveAsync(prior);
            await SaveIntervalsAsync(prior, 30 + i % 2);
        }
        // Aggregates are cleared, so the 0% passed to Run is dropped and only the interval rows at
        // 60% describe this run.
        var target = Runs.Run(_project, Now.AddHours(-1), 0) with { Aggregates = null };
        await Sessions.SaveAsync(target);
        await SaveIntervalsAsync(target, 60);

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(ProjectHealthStatus.Regression, health.Status);
        Assert.Equal(AnomalyMetric.Cpu, health.Impacts[0].Metric);
        Assert.Equal(60, health.LatestCpuPercent);
        Assert.Equal(5, health.Selection!.EligibleCount); // the sixth is past the 5-day primary window
    }

    [Fact]
    public async Task LaunchDeltaComesFromLaunchDurationsWhenSpikesLead()
    {
        var anomalies = _provider.GetRequiredService<IAnomalyStore>();
        // Saves the run, then the given number of CPU spike anomalies one minute apart from its
        // start.
        async Task SaveWithSpikesAsync(Dallazo.Core.Sessions.PersistedSession run, int spikes)
        {
            await Sessions.SaveAsync(run);
            for (var i = 0; i < spikes; i++)
                await anomalies.SaveAsync(new Anomaly(Guid.NewGuid(), run.Id, _project, AnomalyKind.Spike,
                    AnomalyMetric.Cpu, run.StartedAt.AddMinutes(i), AnomalySeverity.Warning, 3, 90, 30, "", "{}"));
        }
        for (var i = 0; i < 5; i++)
            await SaveWithSpikesAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), 30), 1);
        // Five priors with one spike each and a latest run with four: 4 against 1 is the +300% the
        // test expects on launch peak CPU.
        await SaveWithSpikesAsync(Runs.Run(_project, Now.AddHours(-1), 30), 4);

        var health = (await Service().GetSummaryAsync(_project))!.Health!;

        Assert.Equal(AnomalyMetric.LaunchPeakCpu, health.Impacts[0].Metric);
        Assert.Equal(300, health.Impacts[0].DeltaPercent!.Value, 3);
        // Runs.Aggregates sets every launch to 2000 ms, so the launch-duration delta is zero.
        Assert.Equal(0, health.LaunchMsDeltaPercent);
    }

    // Ten one-minute rows at a steady CPU, as the monitor records them.
    private async Task SaveIntervalsAsync(Dallazo.Core.Sessions.PersistedSession run, double cpu)
    {
        // Average memory is 500 MB, the same as the Runs default, so only CPU separates the runs.
        for (var i = 0; i < 10; i++)
        {
            await Intervals.SaveAsync(new SessionIntervalSnapshot(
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
        // Priors use 1 GB of dedicated VRAM and the latest run 2 GB, a +100% change, with CPU flat
        // at 30%.
        const long gb = 1024L * 1024 * 1024;
        for (var i = 0; i < 5; i++)
            await Sessions.SaveAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), 30, vramBytes: gb));
        await Sessions.SaveAsync(Runs.Run(_project, Now.AddHours(-1), 30, vramBytes: 2 * gb));

        var without = (await Service().GetSummaryAsync(_project))!.Health!;
        // The same saved runs are scored twice; only the second call asks for VRAM to be scored.
        var with = (await Service().GetSummaryAsync(_project, scoreGpuVram: true))!.Health!;

        // Without VRAM scoring the flat CPU leaves the run stable and no VRAM delta is reported.
        Assert.Equal(ProjectHealthStatus.Stable, without.Status);
        Assert.Null(without.VramDeltaPercent);
        Assert.Equal(ProjectHealthStatus.Regression, with.Status);
        Assert.Equal(AnomalyMetric.GpuDedicatedVram, with.Impacts[0].Metric);
        Assert.Equal(100, with.VramDeltaPercent!.Value, 3);
        Assert.Equal(2 * gb, with.LatestVramBytes);
    }
}
