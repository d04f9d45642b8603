using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

/// <summary>
/// Restrictive prior selection for <see cref="ProjectBaselineService"/>.
///
/// Selection
/// ---------
/// Every candidate is classified into a quality band and aged against
/// <paramref name="now"/>. An adaptive ladder then walks band tiers
/// (narrow → wide) crossed with the age windows
/// (Primary → Extended → Maximum) and stops at the first combination
/// that admits at least <see cref="RegressionWeights.MinPriorsForFreshWindow"/>
/// candidates. If none does, the widest scope (max age × all bands) is used.
///
/// Eligibility (one cut for every candidate)
/// ------------------------------------------
/// <list type="bullet">
///   <item><description>Candidate has usable data.</description></item>
///   <item><description>Age ≤ the age window chosen by the ladder.</description></item>
///   <item><description>Workload-shape filter:
///     <c>|target.WorkloadSignature − candidate.WorkloadSignature|
///     ≤ log10(WorkloadShapeFactor)</c>.</description></item>
///   <item><description>Quality band ≤ the band chosen by the ladder.</description></item>
/// </list>
/// Small pools (N ≤ <see cref="RegressionWeights.SmallPoolBypassThreshold"/>)
/// skip the age, shape and band gates.
///
/// Outcome codes
/// -------------
/// <list type="bullet">
///   <item><description><c>Eligible</c></description></item>
///   <item><description><c>TooOld</c> (outside the age window or the band tier)</description></item>
///   <item><description><c>WorkloadShapeMismatch</c></description></item>
///   <item><description><c>NoUsableData</c></description></item>
/// </list>
///
/// Determinism
/// -----------
/// The selector is a pure function of the inputs. All cut thresholds
/// are explicit knobs on <see cref="RegressionWeights"/> so the same
/// inputs always produce the same selection.
/// </summary>
public static class PriorSelector {
    /// <summary>
    /// Apply prior selection. Returns the eligible priors (in ranking
    /// order, truncated to <paramref name="maxKeep"/>) plus a full
    /// <see cref="PriorSelectionReport"/> the caller can hand to the
    /// fit result and to <c>regressions.selection_report_json</c>.
    /// </summary>
    public static SelectionResult Select(
        PersistedSession target,
        SessionNormalizedProfile targetProfile,
        IReadOnlyList<PersistedSession> candidates,
        IReadOnlyList<SessionNormalizedProfile> candidateProfiles,
        DateTimeOffset now,
        RegressionWeights weights,
        int maxKeep)
    {
        // The two lists are matched by index throughout, so a length mismatch would pair sessions
        // with the wrong profiles.
        if (candidates.Count != candidateProfiles.Count) {
            throw new ArgumentException(
                "Candidates and profiles must have the same length and parallel ordering.",
                nameof(candidateProfiles));
        }

        // Small-pool bypass: with N ≤ threshold candidates, the
        // absolute floor on viable priors is meaningless — there's no larger
        // pool to draw from. Skip the age / shape / band gates and rely on the
        // downstream robust fit to discriminate.
        bool bypassRelaxation = candidates.Count > 0
                                && candidates.Count <= Math.Max(0, weights.SmallPoolBypassThreshold);

        var decisions = new List<PriorSelectionDecision>(candidates.Count);
        var eligible = new List<(PersistedSession, SessionNormalizedProfile, double)>(candidates.Count);

        // Counters surfaced on the envelope's regressions.selection_report_json.
        int weakSteadyStateCount = 0,
            tooOld = 0,
            workloadMismatch = 0,
            noData = 0;

        // Precompute per-candidate band + age, then run the adaptive
        // band-tier ladder: start narrow so recent high-quality priors drive
        // the fit; relax through band x age combinations until
        // MinPriorsForFreshWindow priors qualify (or the max-scope band+age
        // combo is reached).
        int n = candidates.Count;
        var perCandidateBand = new QualityBand[n];
        var perCandidateAgeDays = new double[n];
        for (int i = 0; i < n; i++) {
            perCandidateBand[i] = ClassifyBand(candidates[i], candidateProfiles[i], weights);
            double rawAge = (now - candidates[i].StartedAt).TotalDays;
            // A session that started after now (clock skew) counts as age 0 instead of a negative
            // age, which would pass every age window and give a recency above 1.
            perCandidateAgeDays[i] = rawAge < 0 ? 0 : rawAge;
        }

        var (effectiveAgeDays, windowTier, qualityBand) =
            SelectAdaptiveScope(targetProfile, candidates, candidateProfiles,
                                perCandidateBand, perCandidateAgeDays, weights);

        for (int i = 0; i < candidates.Count; i++) {
            var candidate = candidates[i];
            var candidateProfile = candidateProfiles[i];
            double ageDays = perCandidateAgeDays[i];

            // Quality score is always exposed for telemetry / picker
            // display, regardless of eligibility outcome.
            double qualityScore = RegressionImpactCalculator.ComputeQualityWeight(
                candidate, weights);

            PriorEligibility outcome;
            double rankScore = 0;
            // Small-pool bypass — when N ≤ threshold, age / workload-shape /
            // band gates are skipped; only NoData still excludes.
            QualityBand candidateBand = perCandidateBand[i];

            // NoData is checked first and is never bypassed, so a candidate with no data is
            // counted only here even if it is also too old.
            if (HasNoData(candidate, candidateProfile)) {
                outcome = PriorEligibility.NoUsableData;
                noData++;
            }
            else if (!bypassRelaxation && ageDays > effectiveAgeDays) {
                outcome = PriorEligibility.TooOld;
                tooOld++;
            }
            else if (!bypassRelaxation
                     && !WorkloadShapeMatches(targetProfile, candidateProfile,
                                              weights.WorkloadShapeFactor)) {
                outcome = PriorEligibility.WorkloadShapeMismatch;
                workloadMismatch++;
            }
            else if (!bypassRelaxation && candidateBand > qualityBand) {
                // Fresh-priority ladder: a candidate band worse than the
                // current tier's allowed band is excluded; the ladder
                // relaxes the band threshold only when fewer than
                // MinPriorsForFreshWindow candidates qualify at the
                // current tier.
                outcome = PriorEligibility.TooOld;
                // A candidate rejected by the band tier is counted as TooOld, so
                // ExcludedTooOldCount covers both age and band exclusions.
                tooOld++;
            }
            else {
                outcome = PriorEligibility.Eligible;
                rankScore = ComputeRankScore(targetProfile, candidateProfile, ageDays, weights);
                eligible.Add((candidate, candidateProfile, rankScore));
                // weakSteadyStateCount counts eligible priors whose profile is not reliable. It is
                // taken before truncation, so it can include priors later cut by maxKeep.
                if (!candidateProfile.IsReliable) weakSteadyStateCount++;
            }

            decisions.Add(new PriorSelectionDecision(
                candidate.Id,
                candidate.StartedAt,
                outcome,
                rankScore,
                candidateProfile.SteadyStateSeconds,
                ageDays,
                qualityScore,
                candidateBand));
        }

        // Rank descending by score, truncate to maxKeep.
        eligible.Sort((a, b) => b.Item3.CompareTo(a.Item3));
        // A negative maxKeep would throw in GetRange; zero empties the list while the decisions
        // still report those candidates as Eligible.
        if (eligible.Count > maxKeep) {
            eligible = eligible.GetRange(0, maxKeep);
        }

        // The median is taken after truncation, so it describes only the kept priors.
        double medianQuality = ComputeEligibleMedianQuality(eligible, weights);

        var report = new PriorSelectionReport(
            TotalCandidates: candidates.Count,
            EligibleCount: eligible.Count,
            WeakSteadyStateCount: weakSteadyStateCount,
            ExcludedTooOld: tooOld,
            ExcludedWorkloadMismatch: workloadMismatch,
            ExcludedNoUsableData: noData,
            Decisions: decisions,
            MedianQualityWeight: medianQuality,
            WindowTier: windowTier,
            ActiveWindowDays: effectiveAgeDays,
            SelectedBand: qualityBand);

        return new SelectionResult(eligible, report);
    }

    /// <summary>
    /// Quality-band classification.
    /// Reuses the reliability gate as the cleanliness signal; duration is
    /// the trust proxy. PREMIUM / SOLID / STANDARD require a reliable
    /// profile; LEAN / BRIEF / SMOKE fall through purely on duration
    /// thresholds. A session is "clean" when it was not orphaned and was
    /// either stopped manually or exited with no or a zero exit code.
    /// </summary>
    private static QualityBand ClassifyBand(
        PersistedSession session,
        SessionNormalizedProfile profile,
        RegressionWeights weights)
    {
        double durationSeconds = RegressionImpactCalculator.DurationSeconds(session);
        // A session with a null exit code counts as clean, and so does a manual stop with a
        // nonzero code; an orphaned session is never clean.
        bool cleanFlags = !session.WasOrphaned
                          && (session.WasManuallyStopped
                              || session.ExitCode is null
                              || session.ExitCode.Value == 0);
        bool reliableClean = profile.IsReliable && cleanFlags;

        // Premium tier — reliable, clean, long enough.
        if (durationSeconds >= weights.PremiumMinDurationSeconds && reliableClean) {
            return QualityBand.Premium;
        }

        // Solid tier — reliable and long enough, but not clean.
        if (durationSeconds >= weights.PremiumMinDurationSeconds && profile.IsReliable) {
            return QualityBand.Solid;
        }

        // Standard tier — reliable and above the standard duration floor.
        if (durationSeconds >= weights.StandardMinDurationSeconds && profile.IsReliable) {
            return QualityBand.Standard;
        }

        // LEAN tier — "recommend > simply discard".
        if (durationSeconds >= weights.LeanMinDurationSeconds) {
            return QualityBand.Lean;
        }

        // BRIEF tier — short runs that captured some signal but lack the
        // duration for confident placement (per user
        // framing: "Brief = short run but still useful").
        if (durationSeconds >= weights.BriefMinDurationSeconds) {
            return QualityBand.Brief;
        }

        // SMOKE — blow-off / invalid; should never reach here if the
        // BRIEF threshold is set sensibly, but stay defensive.
        return QualityBand.Smoke;
    }

    /// <summary>
    /// Band weight lookup.
    /// Clamps to [0, 1] in case odd weight configs are persisted on the
    /// device.
    /// </summary>
    public static double WeightForBand(QualityBand band, RegressionWeights weights)
    {
        return band switch {
            QualityBand.Premium  => Clamp01(weights.PremiumBandWeight),
            QualityBand.Solid    => Clamp01(weights.SolidBandWeight),
            QualityBand.Standard => Clamp01(weights.StandardBandWeight),
            QualityBand.Lean     => Clamp01(weights.LeanBandWeight),
            QualityBand.Brief    => Clamp01(weights.BriefBandWeight),
            _                    => Clamp01(weights.SmokeBandWeight),
        };
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// Adaptive band-tier ladder: walk every combination of
    /// band tier (narrow → wide) crossed with age window
    /// (Primary → Extended → Maximum) and return at the first
    /// combination that yields at least
    /// <see cref="RegressionWeights.MinPriorsForFreshWindow"/>
    /// candidates passing the age, band and shape gates plus NoData.
    ///
    /// If no combination produces enough fresh priors (the typical
    /// "5-year-old box" case), exhaustion falls back to the
    /// max-scope behaviour: max age × all-bands.
    /// </summary>
    private static (double ageDays, PriorWindowTier tier, QualityBand band) SelectAdaptiveScope(
        SessionNormalizedProfile targetProfile,
        IReadOnlyList<PersistedSession> candidates,
        IReadOnlyList<SessionNormalizedProfile> candidateProfiles,
        IReadOnlyList<QualityBand> perCandidateBand,
        IReadOnlyList<double> perCandidateAgeDays,
        RegressionWeights weights)
    {
        // Floored at 1 so a zero or negative setting cannot make the very first combination
        // succeed with no candidates at all.
        int minFresh = Math.Max(1, weights.MinPriorsForFreshWindow);

        // Pre-compute "shape passes" + "non-NoData" — these two are age/band-independent.
        var shapePass = new bool[candidates.Count];
        for (int i = 0; i < candidates.Count; i++) {
            // Shape and NoData do not depend on age or band, so they are computed once instead of
            // on every ladder step. This mirrors the gate order in Select, so the count here
            // matches how many candidates Select will mark Eligible, before maxKeep is applied.
            if (!HasNoData(candidates[i], candidateProfiles[i])
                && WorkloadShapeMatches(targetProfile, candidateProfiles[i], weights.WorkloadShapeFactor)) {
                shapePass[i] = true;
            }
        }

        var ageAxis = new[] {
            (age: weights.PrimaryComparisonAgeDays,   tier: PriorWindowTier.Primary),
            (age: weights.ExtendedComparisonAgeDays,  tier: PriorWindowTier.Extended),
            (age: weights.MaxComparisonAgeDays,       tier: PriorWindowTier.Maximum),
        };

        // Band tiers 0..5 walk Premium to Smoke by casting the loop index, so this assumes
        // QualityBand's values run 0..5 in that order. The ladder stops at the first band-by-age
        // pair that reaches minFresh; band is the outer loop, so a narrow band with the Maximum
        // window wins over a wider band with the Primary window.
        for (int bandTier = 0; bandTier <= (int)QualityBand.Smoke; bandTier++) {
            foreach (var (age, tier) in ageAxis) {
                int fresh = 0;
                for (int i = 0; i < candidates.Count; i++) {
                    if (!shapePass[i]) continue;
                    if (perCandidateAgeDays[i] > age) continue;
                    // A lower band number is a better band, so "> bandTier" drops only candidates
                    // worse than the tier being tried.
                    if ((int)perCandidateBand[i] > bandTier) continue;
                    fresh++;
                }
                if (fresh >= minFresh) {
                    return (age, tier, (QualityBand)bandTier);
                }
            }
        }

        // Fallback — exhausted the ladder. Return max scope (oldest still-feasible
        // age × widest band) so eligibility admits every shape-passing non-NoData
        // candidate into the fit.
        return (weights.MaxComparisonAgeDays, PriorWindowTier.Maximum, QualityBand.Smoke);
    }

    private static double ComputeEligibleMedianQuality(
        IReadOnlyList<(PersistedSession, SessionNormalizedProfile, double)> eligible,
        RegressionWeights weights)
    {
        if (eligible.Count == 0) return 0.0;
        var qualities = new double[eligible.Count];
        for (int i = 0; i < eligible.Count; i++) {
            qualities[i] = RegressionImpactCalculator.ComputeQualityWeight(
                eligible[i].Item1, weights);
        }
        return RobustStats.Median(qualities);
    }

    /// <summary>
    /// "No data" means the candidate has neither aggregates nor any
    /// derived metric (CPU or memory). A candidate with zero derived
    /// metrics contributes nothing to either the CPU or the memory
    /// regression, so admitting it just wastes a candidate slot.
    /// </summary>
    private static bool HasNoData(PersistedSession s, SessionNormalizedProfile p)
    {
        // A candidate counts as having no data only when all three are missing; any one of them is
        // enough to keep it.
        return s.Aggregates is null && p.MedianCpuPercent is null && p.MedianMemoryBytes is null;
    }

    /// <summary>
    /// Workload-mismatch
    /// gate: a candidate is mismatched if its
    /// <see cref="SessionNormalizedProfile.WorkloadSignature"/>
    /// (<c>log10(totalOps/s)</c>) is more than log10(factor) decades away
    /// from the target. With the default factor = 3.0, this is ±0.477
    /// decades. A factor ≥ 1000 disables the gate.
    /// </summary>
    private static bool WorkloadShapeMatches(
        SessionNormalizedProfile target,
        SessionNormalizedProfile prior,
        double shapeFactor)
    {
        // At or above 1000 every candidate passes; the rank score's shape term still uses the same
        // factor.
        if (shapeFactor >= 1000.0) return true; // disabled
        // The factor is floored at 1.01 so the log stays positive. Factor 3.0 gives a window of
        // 0.477 decades; a factor of 1 or less gives only about 0.0043 decades, close to an exact
        // match.
        double maxDistance = Math.Log10(Math.Max(1.01, shapeFactor));
        double distance = Math.Abs(target.WorkloadSignature - prior.WorkloadSignature);
        return distance <= maxDistance;
    }

    /// <summary>
    /// Rank score = recency × 0.5
    /// + workloadShape × 0.3 + usefulDuration × 0.2. Range [0, 1]
    /// throughout for bounded comparison.
    /// </summary>
    private static double ComputeRankScore(
        SessionNormalizedProfile target,
        SessionNormalizedProfile prior,
        double ageDays,
        RegressionWeights weights)
    {
        // Recency: half-life weight. ageDays / halfLife gives a hop count;
        // weight = 0.5^hops → 1.0 at age 0, ~0.5 at one half-life, etc.
        double halfLife = Math.Max(1.0, weights.RecencyHalfLifeDays);
        // This is 0.5^(age/halfLife). With a 30-day half-life and age 60, recency = 0.25. The
        // half-life is floored at 1 day so a zero setting cannot divide by zero.
        double recency = Math.Exp(-Math.Log(2.0) * ageDays / halfLife);

        // Workload shape: linear fall-off in log space. 0 distance →
        // score 1; distance at the shape-factor edge → score 0.
        double distance = Math.Abs(target.WorkloadSignature - prior.WorkloadSignature);
        double maxDistance = Math.Log10(Math.Max(1.01, weights.WorkloadShapeFactor));
        // maxDistance is always at least log10(1.01), so the 1.0 branch is not reached from this
        // line's inputs.
        double shapeScore = maxDistance > 0
            ? Math.Max(0.0, 1.0 - (distance / maxDistance))
            : 1.0;

        // Useful duration: usable seconds, capped at 600 (10-min
        // measurement window — more steady state past that is noise).
        double usefulScore = Math.Min(1.0, prior.SteadyStateSeconds / 600.0);

        // Each term lies in [0, 1] and the weights sum to 1, so the score stays in [0, 1].
        // Example: recency 0.25, shape 0.6, useful 1.0 gives 0.125 + 0.18 + 0.2 = 0.505.
        return recency * 0.5 + shapeScore * 0.3 + usefulScore * 0.2;
    }

    /// <summary>
    /// Output of <see cref="Select"/>: the survivor list (in ranking
    /// order) and the telemetry report.
    /// </summary>
    public sealed record SelectionResult(
        IReadOnlyList<(PersistedSession Session, SessionNormalizedProfile Profile, double Score)> EligiblePriors,
        PriorSelectionReport Report);
}
