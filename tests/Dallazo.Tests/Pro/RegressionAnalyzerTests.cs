using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Pro.Detection;

namespace Dallazo.Tests.Pro;

public sealed class RegressionAnalyzerTests
{
    private static readonly Guid ProjectId = Guid.NewGuid();

    /// <summary>
    /// Stands in for Core's ProjectBaselineService until issue 4 lands: it answers with the verdict
    /// that service gives for the latest run.
    /// </summary>
    private sealed class FixedBaseline(ProjectHealth health) : IProjectBaselineService
    {
        public Task<ProjectBaselineSummary> GetSummaryAsync(Guid projectId, int windowSize = 10,
            bool scoreGpuVram = false, bool scoreGpuUsage = false, CancellationToken cancellationToken = default)
            => Task.FromResult(new ProjectBaselineSummary(
                new ProjectBaseline(windowSize, health.WindowCount, 20, null, null, null, 0, 0, 0), health));
    }

    private static ProjectHealth Health(ProjectHealthStatus status, params MetricImpact[] impacts) =>
        new(status, "key", impacts.Max(i => i.WeightedImpact), impacts, null, null, null, null,
            ProjectHealthConfidence.High, 6);

    private static PersistedSession Session(double avgCpu) => new(
        Guid.NewGuid(), "web", new LaunchRequest("node", [], null, null, null, false, true, LaunchSource.Gui),
        DateTimeOffset.UtcNow.AddMinutes(-10), DateTimeOffset.UtcNow, 0, ThrottlingProfile.Unlimited, ProjectId,
        new SessionAggregateStats(600, avgCpu * 2, avgCpu, avgCpu * 1.5, null, 200L << 20,
            null, null, null, null, null, null, null, null));

    [Fact]
    public async Task SessionWhoseCpuDoubledIsFlagged()
    {
        var analyzer = new RegressionAnalyzer(new FixedBaseline(Health(ProjectHealthStatus.Regression,
            new MetricImpact(AnomalyMetric.Cpu, 100, 8, 9, ObservedValue: 40, BaselineValue: 20),
            new MetricImpact(AnomalyMetric.MemoryAvg, 2, 0.1, 0.1))));
        var session = Session(avgCpu: 40);

        var anomalies = await analyzer.AnalyzeAsync(session, ProjectId);

        var regression = Assert.Single(anomalies);
        Assert.Equal(AnomalyKind.Regression, regression.Kind);
        Assert.Equal(AnomalyMetric.Cpu, regression.Metric);
        Assert.Equal(session.Id, regression.SessionId);
        Assert.Equal(AnomalySeverity.Critical, regression.Severity);
        Assert.Equal("+100% vs prior runs", regression.ComparisonText);
    }

    [Fact]
    public async Task SessionLikeItsPriorsIsNotFlagged()
    {
        var analyzer = new RegressionAnalyzer(new FixedBaseline(Health(ProjectHealthStatus.Stable,
            new MetricImpact(AnomalyMetric.Cpu, 3, 0.2, 0.2, ObservedValue: 20.6, BaselineValue: 20))));

        Assert.Empty(await analyzer.AnalyzeAsync(Session(avgCpu: 20.6), ProjectId));
    }
}
