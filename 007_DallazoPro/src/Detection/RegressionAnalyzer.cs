using System.Globalization;
using System.Text.Json;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Pro.Detection;

/// <summary>
/// Scores a finished session against its project's prior sessions through Core's baseline service
/// and reports one Regression anomaly per metric whose weighted impact reaches the regression
/// threshold.
/// </summary>
internal sealed class RegressionAnalyzer : IRegressionAnalyzer
{
    private readonly IProjectBaselineService _baselines;
    private readonly RegressionWeights _weights;

    public RegressionAnalyzer(IProjectBaselineService baselines, RegressionWeights? weights = null)
    {
        _baselines = baselines ?? throw new ArgumentNullException(nameof(baselines));
        _weights = weights ?? RegressionWeights.Default;
    }

    public async Task<IReadOnlyList<Anomaly>> AnalyzeAsync(
        PersistedSession session,
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // A session the user excluded from health, or one with nothing aggregated, is not scored.
        if (session.ExcludedFromHealth || session.Aggregates is null) return Array.Empty<Anomaly>();

        // The baseline service scores the project's newest run, which is the session that just
        // finished, against the priors it selects.
        var summary = await _baselines.GetSummaryAsync(projectId, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Only the service's Regression verdict raises anomalies; Watch, Stable and the
        // first-run or collecting states raise none.
        if (summary?.Health is not { Status: ProjectHealthStatus.Regression } health) return Array.Empty<Anomaly>();

        var capturedAt = session.ExitedAt ?? DateTimeOffset.UtcNow;
        var anomalies = new List<Anomaly>();
        var reported = new HashSet<AnomalyMetric>();
        foreach (var impact in health.Impacts.OrderByDescending(i => i.WeightedImpact))
        {
            if (impact.WeightedImpact < _weights.RegressionThreshold) break;
            // One anomaly per metric: a metric scored twice keeps its stronger impact.
            if (!reported.Add(impact.Metric)) continue;
            anomalies.Add(BuildRegressionAnomaly(session.Id, projectId, capturedAt, impact, health));
        }
        return anomalies;
    }

    private Anomaly BuildRegressionAnomaly(
        Guid sessionId,
        Guid projectId,
        DateTimeOffset capturedAt,
        MetricImpact impact,
        ProjectHealth health)
    {
        var details = new
        {
            Version = 1,
            Mode = "Regression",
            Score = Math.Round(impact.WeightedImpact, 2),
            RawImpact = Math.Round(impact.RawImpact, 2),
            impact.DeltaPercent,
            impact.RobustZ,
            Window = health.WindowCount,
            Confidence = health.Confidence.ToString(),
        };
        // Twice the regression threshold is Critical, as with the live spike scores.
        var severity = impact.WeightedImpact >= 2 * _weights.RegressionThreshold
            ? AnomalySeverity.Critical
            : AnomalySeverity.Warning;
        return new Anomaly(
            Id: Guid.NewGuid(),
            SessionId: sessionId,
            ProjectId: projectId,
            Kind: AnomalyKind.Regression,
            Metric: impact.Metric,
            CapturedAt: capturedAt,
            Severity: severity,
            Score: impact.WeightedImpact,
            ObservedValue: impact.ObservedValue ?? 0,
            BaselineValue: impact.BaselineValue,
            ComparisonText: impact.DeltaPercent is { } delta
                ? string.Format(CultureInfo.InvariantCulture, "{0:+0;-0;0}% vs prior runs", delta)
                : "regressed vs prior runs",
            PayloadJson: JsonSerializer.Serialize(details));
    }
}
