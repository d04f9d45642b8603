using Dallazo.Core.Models;
using Dallazo.Core.Stats;
using Dallazo.Pro.Detection;
using Dallazo.Tests.Stats;

namespace Dallazo.Tests.Pro;

public sealed class RegressionAnalyzerTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly Guid _project = Guid.NewGuid();
    private readonly InMemorySessionStore _sessions = new();

    private RegressionAnalyzer Analyzer() => new(
        new ProjectBaselineService(_sessions, new InMemoryAnomalyStore(), new InMemoryIntervalStore(), new FixedClock(Now)));

    /// <summary>Six prior runs at about 30% CPU, then the finished run at the given CPU.</summary>
    private async Task<IReadOnlyList<Anomaly>> AnalyzeRunAsync(double cpu)
    {
        double[] priors = [30, 31, 29, 30.5, 29.5, 30];
        for (var i = 0; i < priors.Length; i++)
            await _sessions.SaveAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), priors[i]));
        var finished = Runs.Run(_project, Now.AddHours(-1), cpu);
        await _sessions.SaveAsync(finished);

        var anomalies = await Analyzer().AnalyzeAsync(finished, _project);
        Assert.All(anomalies, a => Assert.Equal(finished.Id, a.SessionId));
        return anomalies;
    }

    [Fact]
    public async Task SessionWhoseCpuDoubledIsFlagged()
    {
        var regression = Assert.Single(await AnalyzeRunAsync(cpu: 60));

        Assert.Equal(AnomalyKind.Regression, regression.Kind);
        Assert.Equal(AnomalyMetric.Cpu, regression.Metric);
        Assert.StartsWith("+", regression.ComparisonText);
    }

    [Fact]
    public async Task SessionLikeItsPriorsIsNotFlagged()
    {
        Assert.Empty(await AnalyzeRunAsync(cpu: 30.5));
    }
}
