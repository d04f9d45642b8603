using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

// Computes a per-project baseline + a phase-aware regression verdict.
//
// Normalization:
//   - When an interval store is available, this file pulls per-session
//     interval rows for the whole session set and computes a
//     `SessionNormalizedProfile` for each via `SteadyStateExtractor`.
//   - When no interval store is available (or there are no priors), the
//     profiles fall back to `SessionNormalizedProfile.Empty` and every prior
//     is treated as eligible, weighted by its quality weight.
//
// This file calls into:
//   - `PriorSelector.Select` for the cohort
//   - `RegressionImpactCalculator.WeightByRecencyAndDuration` for recency+duration weights
//   - `SteadyStateExtractor.Build` for per-session profiles
//   - `ConfidenceCalculator.Build` for the per-run confidence report
//
// In-memory cache is deliberately NOT applied at this stage.
public sealed partial class ProjectBaselineService : IProjectBaselineService
{
    private const int AnomalyLookbackCount = 1000;
    private const int LoadOverfetchFactor = 3;

    private readonly ISessionStore _sessions;
    private readonly IAnomalyStore _anomalies;
    private readonly ISessionIntervalStore? _intervals;
    private readonly ISystemClock? _clock;
    private readonly RegressionWeights _weights;

    private const int MinGpuPriorsForVerdict = 3;

    public ProjectBaselineService(
        ISessionStore sessions,
        IAnomalyStore anomalies,
        RegressionWeights? weights = null)
        : this(sessions, anomalies, intervals: null, clock: null, weights: weights)
    {
    }

    public ProjectBaselineService(
        ISessionStore sessions,
        IAnomalyStore anomalies,
        ISessionIntervalStore? intervals,
        ISystemClock? clock = null,
        RegressionWeights? weights = null)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _anomalies = anomalies ?? throw new ArgumentNullException(nameof(anomalies));
        _intervals = intervals;
        _clock = clock;
        _weights = weights ?? RegressionWeights.Default;
    }

    public async Task<ProjectBaselineSummary?> GetSummaryAsync(
        Guid projectId,
        int windowSize = 10,
        bool scoreGpuVram = false,
        bool scoreGpuUsage = false,
        CancellationToken cancellationToken = default)
    {
        // One run cannot form a baseline plus a comparison, so a window below 2 returns no summary
        // at all.
        if (windowSize < 2)
            return null;

        // Fetch enough to fill whichever is bigger: the requested statistics
        // window or the comparison-window max (so PriorSelector has room to
        // pick a cohort instead of being starved). Also exclude unhealthy
        // sessions upstream.
        var effectiveWindow = Math.Max(windowSize, _weights.ComparisonWindowMaxSize);
        // With the defaults (windowSize 10, overfetch 3), at least 30 sessions are requested. If
        // ComparisonWindowMaxSize were 20, the request would be 60. The extra sessions absorb ones
        // dropped as excluded or unscoreable.
        var raw = await _sessions.LoadForProjectAsync(
            projectId, effectiveWindow * LoadOverfetchFactor, cancellationToken).ConfigureAwait(false);

        var sessions = raw.Where(s => !s.ExcludedFromHealth).ToList();
        // If every loaded session is excluded from health, or the store returns nothing, the
        // result is null rather than an Unavailable health.
        if (sessions.Count == 0)
            return null;

        // Newest first by StartedAt — recompute the ordering defensively
        // rather than relying on the store's order.
        var newestFirst = sessions.OrderByDescending(s => s.StartedAt).ToList();

        // Synthesize aggregates in-memory for sessions whose Aggregates is
        // null but produced interval data. Without this, the scoreability
        // filter below drops them entirely and the baseline underrepresents
        // the data the user actually has.
        //
        // The synthesized aggregate is in-memory only; we don't write it
        // back to the DB. Re-running the query against an unmodified
        // store yields the same synthesis, so the operation is
        // idempotent and degrades gracefully when IntervalStore is null
        // or empty.
        var aggregated = await SynthesizeMissingAggregatesAsync(newestFirst, cancellationToken)
            .ConfigureAwait(false);

        // The scoreable filter runs after synthesis, so sessions whose aggregates were just
        // rebuilt can pass. Take is applied after the filter, so the cap counts scoreable sessions
        // only. Order stays newest-first, which keeps wellFormed[0] as the latest run.
        var wellFormed = aggregated
            .Where(s => RegressionImpactCalculator.IsScoreable(s, _weights))
            .Take(effectiveWindow)
            .ToList();

        // Anomaly data is a strict supplement: a missing/empty store must
        // not block telemetry-derived averages. Degrade gracefully when the
        // store is unavailable (early bootstrap, missing key, IO fault).
        IReadOnlyList<Anomaly> anomalies;
        try
        {
            // AnomalyLookbackCount caps this at 1000 anomalies across the whole project. Older
            // anomalies do not count toward spike totals.
            anomalies = await _anomalies.LoadForProjectAsync(
                projectId, AnomalyLookbackCount, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any load failure, including cancellation, leaves the anomaly list empty. Spike
            // averages then read as 0 instead of failing the summary.
            anomalies = Array.Empty<Anomaly>();
        }

        var anomaliesBySession = GroupAnomaliesBySession(anomalies);

        // The baseline's medians come from the newest windowSize scoreable runs, as its label says;
        // the health below scores against the wider comparison window.
        var baseline = ComputeBaseline(wellFormed.Take(windowSize).ToList(), anomaliesBySession, windowSize);

        ProjectHealth health;
        // This case means sessions exist but none are scoreable. An Unavailable health with Low
        // confidence is returned instead of null, so the caller still gets the baseline
        // (WindowCount 0).
        if (wellFormed.Count == 0)
        {
            health = new ProjectHealth(
                Status: ProjectHealthStatus.Unavailable,
                SummaryKey: "ProjectBaseline_HealthSummary_Unavailable",
                PrimaryImpactPercent: 0,
                Impacts: Array.Empty<MetricImpact>(),
                CpuDeltaPercent: null,
                MemoryDeltaPercent: null,
                NetworkDeltaPercent: null,
                LaunchMsDeltaPercent: null,
                Confidence: ProjectHealthConfidence.Low,
                WindowCount: 0,
                LatestCpuPercent: null,
                BaselineCpuPercent: null,
                LatestCpuFreqMhz: null,
                BaselineCpuFreqMhz: null,
                LatestMemoryBytes: null,
                BaselineMemoryBytes: null,
                LatestNetworkBytesPerSec: null,
                BaselineNetworkBytesPerSec: null,
                LatestDiskBytesPerSec: null,
                BaselineDiskBytesPerSec: null,
                DiskDeltaPercent: null,
                LatestSessionDurationSeconds: null,
                PriorMedianDurationSeconds: null,
                AverageWeight: 1.0,
                ConfidenceReport: null,
                Selection: null,
                Rollup: null,
                VramDeltaPercent: null,
                LatestVramBytes: null,
                BaselineVramBytes: null,
                VramUsageDeltaPercent: null,
                LatestVramUsagePercent: null,
                BaselineVramUsagePercent: null);
        }
        else if (wellFormed.Count < 2)
        {
            // Exactly one scoreable run: nothing to compare against, so it becomes the first-run
            // baseline.
            health = RegressionImpactCalculator.BuildFirstRunBaseline(wellFormed[0]);
        }
        else
        {
            // wellFormed is newest-first, so index 0 is the latest run and is scored against
            // everything older.
            var target = wellFormed[0];
            var allPriors = wellFormed.Skip(1).ToList();

            // Build :
            //   - per-session normalized profiles (steady-state-only when IntervalTelemetry available)
            //   - phase-aware PriorSelector with intent match, recency, quality
            //   - selection report attached to the health for UI + gates
            var (_, _, report) = await BuildPhaseAwareSelectionAsync(
                target, allPriors, cancellationToken).ConfigureAwait(false);

            var eligiblePriors = new List<PersistedSession>(report.EligibleCount);
            foreach (var d in report.Decisions)
            {
                if (d.Eligibility != PriorEligibility.Eligible) continue;
                // Decisions carry only ids. Each eligible id is mapped back to its session, and
                // ids missing from allPriors are skipped. The eligible list keeps the report's
                // decision order, not necessarily newest-first.
                var prior = allPriors.Find(p => p.Id == d.SessionId);
                if (prior is not null) eligiblePriors.Add(prior);
            }

            health = ComputeHealth(
                target, eligiblePriors, anomaliesBySession, report,
                scoreGpuVram, scoreGpuUsage);
        }

        return new ProjectBaselineSummary(baseline, health);
    }

    private async Task<(
        SessionNormalizedProfile target,
        IReadOnlyList<SessionNormalizedProfile> priors,
        PriorSelectionReport report)>
        BuildPhaseAwareSelectionAsync(
            PersistedSession target,
            IReadOnlyList<PersistedSession> allPriors,
            CancellationToken cancellationToken)
    {
        // This fallback also covers a target with no priors. In that case the report has zero
        // candidates and a median sample size of 0.0.
        if (_intervals is null || allPriors.Count == 0)
        {
            // No normalization data available: fall back to coarse profiles
            // and treat every prior as eligible.
            var fallbackPriorProfiles = allPriors
                .Select(_ => SessionNormalizedProfile.Empty)
                .ToArray();
            var fallbackTargetProfile = SessionNormalizedProfile.Empty;

            // Even on the fallback path, propagate per-decision QualityWeight
            // via the structural helper.
            var fallbackDecisions = new List<PriorSelectionDecision>(allPriors.Count);
            var fallbackQualityWeights = new List<double>(allPriors.Count);
            foreach (var s in allPriors)
            {
                var qualityWeight = RegressionImpactCalculator.ComputeQualityWeight(s, _weights);
                fallbackDecisions.Add(new PriorSelectionDecision(
                    s.Id, s.StartedAt, PriorEligibility.Eligible, 0.0, 0.0, 0.0, qualityWeight,
                    QualityBand.Smoke));
                fallbackQualityWeights.Add(qualityWeight);
            }
            // Weights 0.5, 1.0 and 1.0 give 1.0, and an empty list gives 0.0.
            var fallbackMedianQualityWeight = fallbackQualityWeights.Count > 0
                ? RobustStats.Median(fallbackQualityWeights)
                : 0.0;

            var fallbackReport = new PriorSelectionReport(
                TotalCandidates: allPriors.Count,
                EligibleCount: allPriors.Count,
                WeakSteadyStateCount: 0,
                ExcludedTooOld: 0,
                ExcludedWorkloadMismatch: 0,
                ExcludedNoUsableData: 0,
                Decisions: fallbackDecisions,
                MedianQualityWeight: fallbackMedianQualityWeight,
                WindowTier: PriorWindowTier.Maximum,
                ActiveWindowDays: _weights.MaxComparisonAgeDays,
                SelectedBand: QualityBand.Smoke);
            return (fallbackTargetProfile, fallbackPriorProfiles, fallbackReport);
        }

        // The target's id is included so one store call loads rows for the target and every prior.
        var sessionIds = new List<Guid>(allPriors.Count + 1) { target.Id };
        foreach (var p in allPriors) sessionIds.Add(p.Id);

        IReadOnlyList<SessionIntervalSnapshot> rows;
        try
        {
            // A failed interval load does not abort scoring. With no rows, every profile is built
            // from an empty sequence.
            rows = await _intervals.LoadForSessionsAsync(sessionIds, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            rows = Array.Empty<SessionIntervalSnapshot>();
        }

        // Group rows by session and pre-sort by interval-start ascending.
        var bySession = new Dictionary<Guid, List<SessionIntervalSnapshot>>();
        foreach (var r in rows)
        {
            if (!bySession.TryGetValue(r.SessionId, out var list))
            {
                list = new List<SessionIntervalSnapshot>();
                bySession[r.SessionId] = list;
            }
            list.Add(r);
        }
        // Rows are sorted by IntervalStart before SteadyStateExtractor sees them, so the store's
        // row order does not affect the profiles.
        foreach (var (_, list) in bySession) list.Sort((a, b) => a.IntervalStart.CompareTo(b.IntervalStart));

        // A session with no interval rows gets an empty sequence rather than a missing key.
        IReadOnlyList<SessionIntervalSnapshot> RowsFor(Guid id)
            => bySession.TryGetValue(id, out var l) ? l : Array.Empty<SessionIntervalSnapshot>();

        var targetProfile = SteadyStateExtractor.Build(RowsFor(target.Id), _weights);

        var priorProfiles = new SessionNormalizedProfile[allPriors.Count];
        for (var i = 0; i < allPriors.Count; i++)
        {
            priorProfiles[i] = SteadyStateExtractor.Build(RowsFor(allPriors[i].Id), _weights);
        }

        // Clock injection: when the service was constructed with an
        // ISystemClock, use it so recency weighting reflects the controlled
        // tick. When unset fall back to wall clock.
        var now = _clock?.UtcNow ?? DateTimeOffset.UtcNow;
        var selection = PriorSelector.Select(
            target: target,
            targetProfile: targetProfile,
            candidates: allPriors,
            candidateProfiles: priorProfiles,
            now: now,
            weights: _weights,
            maxKeep: _weights.ComparisonWindowMaxSize);

        return (targetProfile, priorProfiles, selection.Report);
    }

    private ProjectBaseline ComputeBaseline(
        IReadOnlyList<PersistedSession> wellFormed,
        IReadOnlyDictionary<Guid, List<Anomaly>> anomaliesBySession,
        int windowSize)
    {
        var n = wellFormed.Count;
        var cpu = new List<double>();
        var mem = new List<double>();
        var net = new List<double>();
        var launchMs = new List<double>();
        var cpuCores = new List<double>();
        var freq = new List<double>();
        var vramDedicated = new List<double>();
        var vramShared = new List<double>();
        double cpuAnomSum = 0, memAnomSum = 0, netAnomSum = 0;

        foreach (var s in wellFormed)
        {
            // Sessions without aggregates still count in n, which lowers the per-session spike
            // averages.
            if (s.Aggregates is not { } a) continue;
            if (a.AvgCpuPercent is { } m ) cpu.Add(m);
            if (a.AvgMemoryBytes is { } mm) mem.Add(mm);
            if (a.AvgGpuDedicatedVramBytes is { } vd) vramDedicated.Add(vd);
            if (a.AvgGpuSharedVramBytes is { } vs) vramShared.Add(vs);

            // Negative rates are excluded from the network median.
            if (BytesPerSec(s) is { } bps && bps >= 0) net.Add(bps);
            if (a.LaunchDurationMs is { } lm) launchMs.Add(lm);
            if (a.AvgCpuCoresUsed is { } cc ) cpuCores.Add(cc);
            if (a.AvgCpuFrequencyMhz is { } fr) freq.Add(fr);

            if (anomaliesBySession.TryGetValue(s.Id, out var anoms))
            {
                foreach (var an in anoms)
                {
                    // Anomaly metrics not listed here do not count toward any spike average.
                    switch (an.Metric)
                    {
                        case AnomalyMetric.Cpu:
                        case AnomalyMetric.LaunchPeakCpu:
                            cpuAnomSum++; break;
                        case AnomalyMetric.MemoryAvg:
                        case AnomalyMetric.MemoryPeak:
                        case AnomalyMetric.LaunchPeakMemory:
                            memAnomSum++; break;
                        case AnomalyMetric.NetworkSent:
                        case AnomalyMetric.NetworkReceived:
                            netAnomSum++; break;
                    }
                }
            }
        }

        return new ProjectBaseline(
            WindowSize: windowSize,
            WindowCount: n,
            MedianAvgCpuPercent: cpu.Count > 0 ? RobustStats.Median(cpu) : null,
            MedianAvgMemoryBytes: mem.Count > 0 ? (long)RobustStats.Median(mem) : null,
            MedianAvgNetworkBytesPerSec: net.Count > 0 ? RobustStats.Median(net) : null,
            MedianLaunchDurationMs: launchMs.Count > 0 ? RobustStats.Median(launchMs) : null,
            AvgCpuSpikesPerSession: n > 0 ? cpuAnomSum / n : 0,
            AvgMemorySpikesPerSession: n > 0 ? memAnomSum / n : 0,
            AvgNetworkSpikesPerSession: n > 0 ? netAnomSum / n : 0,
            MedianCpuCoresUsed: cpuCores.Count > 0 ? RobustStats.Median(cpuCores) : null,
            MedianCpuFrequencyMhz: freq.Count > 0 ? (long)RobustStats.Median(freq) : null,
            MedianVramDedicatedBytes: vramDedicated.Count > 0 ? (long)RobustStats.Median(vramDedicated) : null,
            MedianVramSharedBytes: vramShared.Count > 0 ? (long)RobustStats.Median(vramShared) : null);
    }

    private ProjectHealth ComputeHealth(
        PersistedSession target,
        IReadOnlyList<PersistedSession> priorWindow,
        IReadOnlyDictionary<Guid, List<Anomaly>> anomaliesBySession,
        PriorSelectionReport selectionReport,
        bool scoreGpuVram,
        bool scoreGpuUsage)
    {
        // Weight priors by recency × duration BEFORE any aggregate median.
        // Use the injected clock when available — wall-clock in tests
        // would couple recency outcomes to the test machine's date.
        var now = _clock?.UtcNow ?? DateTimeOffset.UtcNow;
        var weighted = RegressionImpactCalculator.WeightByRecencyAndDuration(
            target, priorWindow, now, _weights);

        // Sessions and weights are split from the same weighted list, so index i in weightsArr
        // always belongs to sessions[i]. The steady-state and band loops below depend on that
        // pairing.
        var sessions = ChronoSessions(weighted);
        var weights = ChronoWeights(weighted);

        // Phase-aware re-weight: when the priors have tracked steady-state
        // seconds, sessions whose steady-state window was too short to
        // dominate runtime discount their contribution.
        var weightsArr = new double[weights.Count];
        for (int i = 0; i < weightsArr.Length; i++) weightsArr[i] = weights[i];

        bool hasSteadyDurations = false;
        foreach (var d in selectionReport.Decisions)
        {
            // Steady-state re-weighting runs only when at least one decision has a positive
            // SteadyStateSeconds. On the fallback path every decision has 0.0 seconds, so the
            // recency × duration weights pass through as they are.
            if (d.SteadyStateSeconds > 0) { hasSteadyDurations = true; break; }
        }
        if (hasSteadyDurations)
        {
            var byId = new Dictionary<Guid, double>(selectionReport.Decisions.Count);
            foreach (var d in selectionReport.Decisions) byId[d.SessionId] = d.SteadyStateSeconds;
            // Each matched session's weight is multiplied by its steady-state factor. Sessions
            // with no decision keep their recency × duration weight unchanged.
            for (int i = 0; i < sessions.Count; i++)
            {
                if (!byId.TryGetValue(sessions[i].Id, out var ssec)) continue;
                var factor = RegressionImpactCalculator.SteadyStateQualityWeight(ssec, _weights);
                weightsArr[i] *= factor;
            }
        }

        // The band multiplier is applied after the steady-state factor, so the final weight is
        // recency × duration × steady-state × band. On the fallback path every band is Smoke.
        if (selectionReport.Decisions.Count > 0)
        {
            var bandById = new Dictionary<Guid, QualityBand>(selectionReport.Decisions.Count);
            foreach (var d in selectionReport.Decisions) bandById[d.SessionId] = d.Band;
            for (int i = 0; i < sessions.Count; i++)
            {
                if (!bandById.TryGetValue(sessions[i].Id, out var band)) continue;
                weightsArr[i] *= PriorSelector.WeightForBand(band, _weights);
            }
        }

        var effectiveWeights = (IReadOnlyList<double>)weightsArr;

        // Per-metric impact via RegressionImpactCalculator. Multi-angle
        // metrics (CPU, memory, disk) carry several independently-scored
        // angles. Every score carries a captured weight so the UI can show
        // the contribution.
        var impacts = new List<MetricImpact>
        {
            RegressionImpactCalculator.ComputeMultiAngle(
                AnomalyMetric.Cpu,
                new (double? Target, IReadOnlyList<double> Prior, IReadOnlyList<double> Weights)[]
                {
                    BuildAngle(target.Aggregates?.AvgCpuPercent,
                               sessions, effectiveWeights, s => s.Aggregates?.AvgCpuPercent),
                    BuildAngle(target.Aggregates?.P95CpuPercent,
                               sessions, effectiveWeights, s => s.Aggregates?.P95CpuPercent),
                    BuildAngle(target.Aggregates?.PeakCpuPercent,
                               sessions, effectiveWeights, s => s.Aggregates?.PeakCpuPercent)
                },
                resourceWeight: _weights.CpuWeight,
                absoluteFloor: RegressionImpactCalculator.FloorFor(AnomalyMetric.Cpu, _weights),
                phaseFactor: _weights.RuntimePhaseFactor),

            RegressionImpactCalculator.ComputeMultiAngle(
                AnomalyMetric.MemoryAvg,
                new (double? Target, IReadOnlyList<double> Prior, IReadOnlyList<double> Weights)[]
                {
                    BuildAngle(target.Aggregates?.AvgMemoryBytes.HasValue == true ? (double)target.Aggregates.AvgMemoryBytes.Value : null,
                               sessions, effectiveWeights,
                               s => s.Aggregates?.AvgMemoryBytes is { } m ? (double)m : null),
                    BuildAngle(target.Aggregates?.PeakMemoryBytes.HasValue == true ? (double)target.Aggregates.PeakMemoryBytes.Value : null,
                               sessions, effectiveWeights,
                               s => s.Aggregates?.PeakMemoryBytes is { } m ? (double)m : null)
                },
                resourceWeight: _weights.MemoryWeight,
                absoluteFloor: RegressionImpactCalculator.FloorFor(AnomalyMetric.MemoryAvg, _weights),
                phaseFactor: _weights.RuntimePhaseFactor),

            ComputeSingle(AnomalyMetric.NetworkSent,
                          BytesPerSec(target),
                          sessions, effectiveWeights, BytesPerSec,
                          resourceWeight: _weights.NetworkWeight,
                          absoluteFloor: RegressionImpactCalculator.FloorFor(AnomalyMetric.NetworkSent, _weights),
                          phaseFactor: _weights.RuntimePhaseFactor),

            RegressionImpactCalculator.ComputeMultiAngle(
                AnomalyMetric.DiskRead,
                new (double? Target, IReadOnlyList<double> Prior, IReadOnlyList<double> Weights)[]
                {
                    BuildAngle(DiskReadPerSec(target), sessions, effectiveWeights, DiskReadPerSec),
                    BuildAngle(DiskWritePerSec(target), sessions, effectiveWeights, DiskWritePerSec)
                },
                resourceWeight: _weights.DiskWeight,
                absoluteFloor: RegressionImpactCalculator.FloorFor(AnomalyMetric.DiskRead, _weights),
                phaseFactor: _weights.RuntimePhaseFactor),

            ComputeSingle(AnomalyMetric.LaunchPeakCpu,
                          target.Aggregates?.LaunchDurationMs is { } lm ? (double)lm : null,
                          sessions, effectiveWeights,
                          s => s.Aggregates?.LaunchDurationMs is { } x ? (double)x : null,
                          resourceWeight: _weights.CpuWeight,
                          absoluteFloor: 0.0,
                          phaseFactor: _weights.LaunchPhaseFactor),
        };

        // Spike-count metric: count how many anomalies the target has
        // versus the priors. Different mechanism than the telemetry impacts
        // but emitted in the same list so the UI can render uniformly.
        var targetSpikeCount = CountSpikes(target, anomaliesBySession, AnomalyMetric.Cpu, AnomalyMetric.LaunchPeakCpu);
        // CollectSpikePrior keeps zeros and skips nothing, so its list stays aligned with
        // the reversed (oldest-first) effectiveWeights by position.
        var priorAnomalies = CollectSpikePrior(sessions, anomaliesBySession);
        var priorAnomalyWeights = effectiveWeights.Reverse().ToArray();
        var launchMsDelta = FindDelta(impacts, AnomalyMetric.LaunchPeakCpu);
        // The spike score also uses the LaunchPeakCpu key, so the impact list holds two
        // LaunchPeakCpu entries; the launch duration's delta is read above, before this one is
        // added. This score carries half the CPU weight.
        var spikeCpuImpact = RegressionImpactCalculator.Compute(
            AnomalyMetric.LaunchPeakCpu,
            targetSpikeCount,
            priorAnomalies,
            priorAnomalyWeights,
            resourceWeight: _weights.CpuWeight * 0.5,
            absoluteFloor: 0.0,
            phaseFactor: _weights.RuntimePhaseFactor);
        impacts.Add(spikeCpuImpact);

        // Optionally emit GPU VRAM and utilisation impacts, driven by the
        // corresponding selectors.
        TryAddGpuVramImpact(impacts, scoreGpuVram, target, sessions, effectiveWeights);
        TryAddGpuUsageImpact(impacts, scoreGpuUsage, target, sessions, effectiveWeights);

        // Sort impacts so the top one drives the verdict.
        impacts.Sort((a, b) => b.WeightedImpact.CompareTo(a.WeightedImpact));

        var topImpact = impacts.Count > 0 ? impacts[0].WeightedImpact : 0;
        // The Regression check comes first, so an impact that meets both thresholds is reported as
        // Regression.
        var status = topImpact >= _weights.RegressionThreshold
            ? ProjectHealthStatus.Regression
            : topImpact >= _weights.WatchThreshold
                ? ProjectHealthStatus.Watch
                : ProjectHealthStatus.Stable;

        var summaryKey = status switch
        {
            ProjectHealthStatus.Regression => "ProjectBaseline_HealthSummary_Regression",
            ProjectHealthStatus.Watch => "ProjectBaseline_HealthSummary_Watch",
            _ => "ProjectBaseline_HealthSummary_Stable"
        };

        // Confidence: structured report plus the tier derived from it.
        var confidenceReport = ConfidenceCalculator.Build(
            target, sessions, effectiveWeights, anomaliesBySession, now);
        var confidenceTier = ConfidenceCalculator.Tier(sessions.Count, confidenceReport);

        var ag = target.Aggregates;

        // Medians of the priors. PersistedSession.Aggregates may be null —
        // skip nulls rather than polluting the array with zeros.
        var medCpu = Median(sessions, s => s.Aggregates?.AvgCpuPercent);
        var medMemory = MedianLong(sessions, s => s.Aggregates?.AvgMemoryBytes);
        var medNetwork = Median(sessions, BytesPerSec);
        var latestDiskPerSec = SumDiskPerSec(target);
        var medDiskBaselinePerSec = Median(sessions, SumDiskPerSec);
        var diskDelta = SignedDeltaPercent(latestDiskPerSec, medDiskBaselinePerSec);
        var medFreq = MedianLong(sessions, s => s.Aggregates?.AvgCpuFrequencyMhz);
        var vramDedicatedFinding = FindImpact(impacts, AnomalyMetric.GpuDedicatedVram);
        var gpuUtilFinding = FindImpact(impacts, AnomalyMetric.GpuPercent);

        // Roll-up is computed AFTER all impacts (including the GPU sub-metrics)
        // are in the list, so a regression caused by a VRAM growth or a GPU
        // utilisation spike surfaces too.
        var rollup = RegressionImpactCalculator.ComputeRollup(impacts, _weights);

        return new ProjectHealth(
            Status: status,
            SummaryKey: summaryKey,
            PrimaryImpactPercent: topImpact,
            Impacts: impacts,
            CpuDeltaPercent: FindDelta(impacts, AnomalyMetric.Cpu),
            MemoryDeltaPercent: FindDelta(impacts, AnomalyMetric.MemoryAvg),
            NetworkDeltaPercent: FindDelta(impacts, AnomalyMetric.NetworkSent),
            LaunchMsDeltaPercent: launchMsDelta,
            Confidence: confidenceTier,
            WindowCount: sessions.Count,
            LatestCpuPercent: ag?.AvgCpuPercent,
            BaselineCpuPercent: medCpu,
            LatestCpuFreqMhz: ag?.AvgCpuFrequencyMhz,
            BaselineCpuFreqMhz: medFreq,
            LatestMemoryBytes: ag?.AvgMemoryBytes,
            BaselineMemoryBytes: medMemory,
            LatestNetworkBytesPerSec: BytesPerSec(target),
            BaselineNetworkBytesPerSec: medNetwork,
            LatestDiskBytesPerSec: latestDiskPerSec,
            BaselineDiskBytesPerSec: medDiskBaselinePerSec,
            DiskDeltaPercent: diskDelta,
            LatestSessionDurationSeconds: RegressionImpactCalculator.DurationSeconds(target),
            PriorMedianDurationSeconds: PriorMedianDuration(sessions),
            AverageWeight: AverageWeight(effectiveWeights),
            ConfidenceReport: confidenceReport,
            Selection: selectionReport,
            // Weighted rollup operating on the same RegressionImpactCalculator output.
            Rollup: rollup,
            // Populated when the VRAM impact is present; left null otherwise
            // so the UI section opts out cleanly.
            VramDeltaPercent: vramDedicatedFinding?.DeltaPercent,
            LatestVramBytes: vramDedicatedFinding?.ObservedValue is double gpuVram
                ? (long?)gpuVram
                : null,
            BaselineVramBytes: vramDedicatedFinding?.BaselineValue is double baseVram
                ? (long?)baseVram
                : null,
            // GPU utilisation figures, taken from the GPU usage impact when present.
            VramUsageDeltaPercent: gpuUtilFinding?.DeltaPercent,
            LatestVramUsagePercent: gpuUtilFinding?.ObservedValue,
            BaselineVramUsagePercent: gpuUtilFinding?.BaselineValue);
    }

    // ---- Helpers -----------------------------------------------------------

    private static MetricImpact? FindImpact(
        IReadOnlyList<MetricImpact> impacts,
        AnomalyMetric metric)
    {
        foreach (var m in impacts)
            if (m.Metric == metric) return m;
        return null;
    }

    private static double? PriorMedianDuration(IReadOnlyList<PersistedSession> priors)
    {
        if (priors.Count == 0) return null;
        var durs = new List<double>(priors.Count);
        foreach (var s in priors)
            durs.Add(RegressionImpactCalculator.DurationSeconds(s));
        return RobustStats.Median(durs);
    }

    private static double? SumDiskPerSec(PersistedSession s)
    {
        var read = DiskReadPerSec(s);
        var write = DiskWritePerSec(s);
        // Null only when both rates are missing. If only one side is present, the missing side
        // counts as 0.
        if (!read.HasValue && !write.HasValue) return null;
        return (read ?? 0) + (write ?? 0);
    }

    private static double? Median(
        IReadOnlyList<PersistedSession> sessions,
        Func<PersistedSession, double?> picker)
    {
        var values = new List<double>(sessions.Count);
        foreach (var s in sessions)
        {
            var v = picker(s);
            if (v.HasValue) values.Add(v.Value);
        }
        return values.Count == 0 ? null : RobustStats.Median(values);
    }

    private static long? MedianLong(
        IReadOnlyList<PersistedSession> sessions,
        Func<PersistedSession, double?> picker)
    {
        var d = Median(sessions, picker);
        // Rounds to the nearest whole value. For example, a median of 1.5 rounds to 2 (banker's
        // rounding gives even, 2), and 2.5 rounds to 2.
        return d.HasValue ? (long)Math.Round(d.Value) : null;
    }

    // Returns (observed - baseline) / baseline as a signed percentage. Null when
    // either side is missing or the baseline is non-positive — avoids div-by-zero
    // and keeps the caller's "unavailable" display path consistent.
    private static double? SignedDeltaPercent(double? observed, double? baseline)
    {
        if (!observed.HasValue || !baseline.HasValue || baseline.Value <= 0) return null;
        // Example: observed 150, baseline 100 gives +50.0. Observed 80 gives -20.0.
        return (observed.Value - baseline.Value) / baseline.Value * 100.0;
    }

    private static List<double> ChronoOf(
        IReadOnlyList<PersistedSession> newestFirst,
        Func<PersistedSession, double?> selector)
    {
        var c = new List<double>(newestFirst.Count);
        // This walks newest-first input backwards, so the result is oldest-first. Null and
        // negative values are dropped, so the result can be shorter than the input and no longer
        // lines up with it by index.
        for (int i = newestFirst.Count - 1; i >= 0; i--)
        {
            var v = selector(newestFirst[i]);
            if (v.HasValue && v.Value >= 0) c.Add(v.Value);
        }
        return c;
    }

    // Pair each prior session's metric value with its weight in chronological
    // order. Sub-1.0 weights reduce that prior's pull on the median/IQR.
    private static (List<double> Values, List<double> Weights) ChronoOfWeighted(
        IReadOnlyList<PersistedSession> newestFirst,
        IReadOnlyList<double> newestFirstWeights,
        Func<PersistedSession, double?> selector)
    {
        var values = new List<double>(newestFirst.Count);
        var weights = new List<double>(newestFirst.Count);
        for (int i = newestFirst.Count - 1; i >= 0; i--)
        {
            var v = selector(newestFirst[i]);
            // Values and weights are appended together so Values[k] always pairs with Weights[k],
            // even after negative or missing values are skipped. Index i still points into
            // newestFirstWeights, so a prior keeps its own weight. A prior past the end of the
            // weight list counts at 1.0.
            if (v.HasValue && v.Value >= 0)
            {
                values.Add(v.Value);
                weights.Add(i < newestFirstWeights.Count ? newestFirstWeights[i] : 1.0);
            }
        }
        return (values, weights);
    }

    private static (
        double? Target,
        IReadOnlyList<double> Prior,
        IReadOnlyList<double> Weights)
        BuildAngle(
            double? target,
            IReadOnlyList<PersistedSession> priorsNewestFirst,
            IReadOnlyList<double> priorWeightsNewestFirst,
            Func<PersistedSession, double?> selector)
    {
        var (chrono, weights) = ChronoOfWeighted(priorsNewestFirst, priorWeightsNewestFirst, selector);
        return (target, chrono, weights);
    }

    private static MetricImpact ComputeSingle(
        AnomalyMetric metric,
        double? targetValue,
        IReadOnlyList<PersistedSession> priorsNewestFirst,
        IReadOnlyList<double> priorWeightsNewestFirst,
        Func<PersistedSession, double?> selector,
        double resourceWeight,
        double absoluteFloor,
        double phaseFactor)
    {
        var (chrono, weights) = ChronoOfWeighted(priorsNewestFirst, priorWeightsNewestFirst, selector);
        return RegressionImpactCalculator.Compute(
            metric, targetValue, chrono, weights, resourceWeight, absoluteFloor, phaseFactor);
    }

    private static IReadOnlyList<PersistedSession> ChronoSessions(
        IReadOnlyList<(PersistedSession Session, double Weight)> weighted)
    {
        var outList = new PersistedSession[weighted.Count];
        for (int i = 0; i < outList.Length; i++) outList[i] = weighted[i].Session;
        return outList;
    }

    private static IReadOnlyList<double> ChronoWeights(
        IReadOnlyList<(PersistedSession Session, double Weight)> weighted)
    {
        var outList = new double[weighted.Count];
        for (int i = 0; i < outList.Length; i++) outList[i] = weighted[i].Weight;
        return outList;
    }

    private static double AverageWeight(IReadOnlyList<double> weights)
    {
        if (weights.Count == 0) return 0;
        double sum = 0;
        for (int i = 0; i < weights.Count; i++) sum += weights[i];
        // Example: weights 1.0, 0.5 and 0.0 average to 0.5. An empty list gives 0, not NaN.
        return sum / weights.Count;
    }

    // -------------------------------------------------------------------
    // Interval-derived in-memory aggregate synthesis.
    //
    // Some PersistedSession rows have Aggregates == null even though
    // telemetry recorded interval rows correctly.
    //
    // Synthesis is read-side only and idempotent. The synthesized
    // aggregate is in-memory: not persisted back to SessionStore. Future
    // store reads re-synthesize. WasOrphaned sessions skip — their
    // intervals are known to be takeover-contaminated.
    // -------------------------------------------------------------------
    private async Task<IReadOnlyList<PersistedSession>> SynthesizeMissingAggregatesAsync(
        IReadOnlyList<PersistedSession> newestFirst,
        CancellationToken cancellationToken)
    {
        if (_intervals is null) return newestFirst;

        // Only ask the interval store about sessions that need synthesis.
        var needsSynth = new List<Guid>(newestFirst.Count);
        for (int i = 0; i < newestFirst.Count; i++)
        {
            var s = newestFirst[i];
            // Only sessions that have exited, have no aggregates and were not orphaned are sent to
            // the interval store.
            if (s.ExitedAt.HasValue
                && s.Aggregates is null
                && !s.WasOrphaned)
            {
                needsSynth.Add(s.Id);
            }
        }
        if (needsSynth.Count == 0) return newestFirst;

        IReadOnlyList<SessionIntervalSnapshot> rows;
        try
        {
            rows = await _intervals.LoadForSessionsAsync(needsSynth, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Graceful: if interval store is unreachable, just return the
            // session set unsynthesized. Downstream scoreable-filter will
            // drop aggregate-less sessions.
            return newestFirst;
        }
        // No rows for any candidate leaves the input list unchanged.
        if (rows.Count == 0) return newestFirst;

        var bySession = new Dictionary<Guid, List<SessionIntervalSnapshot>>();
        foreach (var r in rows)
        {
            if (!bySession.TryGetValue(r.SessionId, out var bucket))
            {
                bucket = new List<SessionIntervalSnapshot>();
                bySession[r.SessionId] = bucket;
            }
            bucket.Add(r);
        }
        // Keep the rows chronological before synthesis.
        foreach (var (_, list) in bySession)
            list.Sort((a, b) => a.IntervalStart.CompareTo(b.IntervalStart));

        var output = new PersistedSession[newestFirst.Count];
        for (int i = 0; i < newestFirst.Count; i++)
        {
            var s = newestFirst[i];
            if (s.Aggregates is null
                && bySession.TryGetValue(s.Id, out var sessionRows)
                && sessionRows.Count > 0)
            {
                var synthesized = AggregateSynthesizer.Synthesize(sessionRows);
                // If synthesis returns null, the session stays without aggregates and is dropped
                // later by the scoreable filter. Output keeps the input's newest-first order.
                output[i] = synthesized is not null
                    ? s with { Aggregates = synthesized }
                    : s;
                continue;
            }
            output[i] = s;
        }
        return output;
    }

    private static List<double> CollectSpikePrior(
        IReadOnlyList<PersistedSession> newestFirst,
        IReadOnlyDictionary<Guid, List<Anomaly>> anomaliesBySession)
    {
        var c = new List<double>(newestFirst.Count);
        // The priors are reversed into oldest-first order to match ChronoOfWeighted's ordering.
        // Every prior adds a count, including 0.
        for (int i = newestFirst.Count - 1; i >= 0; i--)
            c.Add(CountSpikes(newestFirst[i], anomaliesBySession,
                AnomalyMetric.Cpu, AnomalyMetric.LaunchPeakCpu));
        return c;
    }

    private static double? BytesPerSec(PersistedSession s)
    {
        if (s.Aggregates is not { } a) return null;
        var totalBytes = (a.TotalNetSentBytes ?? 0) + (a.TotalNetReceivedBytes ?? 0);
        var dur = RegressionImpactCalculator.DurationSeconds(s);
        // The rate is total sent plus received bytes over the run's duration. For example, 600 MB
        // over 60 s gives 10 MB/s. Missing byte totals count as 0.
        return totalBytes / dur;
    }

    private static double? DiskReadPerSec(PersistedSession s)
    {
        if (s.Aggregates is not { } a) return null;
        return (a.TotalDiskReadBytes ?? 0) / RegressionImpactCalculator.DurationSeconds(s);
    }

    private static double? DiskWritePerSec(PersistedSession s)
    {
        if (s.Aggregates is not { } a) return null;
        return (a.TotalDiskWriteBytes ?? 0) / RegressionImpactCalculator.DurationSeconds(s);
    }

    private static int CountSpikes(
        PersistedSession s,
        IReadOnlyDictionary<Guid, List<Anomaly>> anomaliesBySession,
        params AnomalyMetric[] metrics)
    {
        if (!anomaliesBySession.TryGetValue(s.Id, out var anoms)) return 0;
        // Each requested metric is counted once, however many times it is passed. Anomalies of any
        // other metric are ignored.
        var set = new HashSet<AnomalyMetric>(metrics);
        int n = 0;
        foreach (var a in anoms) if (set.Contains(a.Metric)) n++;
        return n;
    }

    private static double? FindDelta(IReadOnlyList<MetricImpact> impacts, AnomalyMetric metric)
    {
        foreach (var i in impacts)
            if (i.Metric == metric) return i.DeltaPercent;
        return null;
    }

    private static Dictionary<Guid, List<Anomaly>> GroupAnomaliesBySession(
        IReadOnlyList<Anomaly> anomalies)
    {
        var result = new Dictionary<Guid, List<Anomaly>>();
        foreach (var a in anomalies)
        {
            if (!result.TryGetValue(a.SessionId, out var list))
            {
                list = new List<Anomaly>();
                result[a.SessionId] = list;
            }
            list.Add(a);
        }
        return result;
    }
}
