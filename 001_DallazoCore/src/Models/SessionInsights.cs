using Dallazo.Core.Sessions;

namespace Dallazo.Core.Models;

/// <summary>
/// The bundle of post-mortem intelligence for a session: the session
/// itself, its project, the anomalies detected against the baseline, plus
/// derived stats (spike intervals, project health, warm-up, memory growth)
/// and the series needed to plot the run against its project's median.
/// </summary>
public sealed record SessionInsights(
    PersistedSession Session,
    Project Project,
    IReadOnlyList<Anomaly> Anomalies,
    SpikeIntervals SpikeIntervals,
    ProjectBaseline? ComparisonBaseline,
    ProjectHealth? ComparisonHealth,
    SessionComparisonSeries? ComparisonSeries = null,
    SessionWarmUp? WarmUp = null,
    SessionMemoryGrowth? MemoryGrowth = null);
