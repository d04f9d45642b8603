/*
 * Turns a ProjectHealth result into the display state for a session's detail page: confidence
 * colours, the verdict rollup bar, the regression-load gauge, the prior-run selection summary, the
 * confidence breakdown and the duration-spread hint. The Build* methods each read one part of the
 * ProjectHealth and set bindable properties, and they reset those properties on empty input so
 * stale values from an earlier session do not remain. Static helpers map metrics and deltas to
 * label keys, brush keys and icon names, and format values into display text. Unit formatting uses
 * the invariant culture, while localized format strings from Loc use the current culture.
 */
using System.Collections.ObjectModel;
using Dallazo.Core.Models;
using Dallazo.Core.Stats;
using Dallazo.Desktop.Localization;
using Avalonia;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class SessionDetailPageViewModel
{
    /// <summary>
    /// Returns resource keys for the main brush, the soft brush and the icon. When an overall score
    /// is present it decides alone and the confidence enum is ignored: 0.80 gives success, 0.70
    /// gives warning, 0.50 gives error. With no score, Medium maps to accent, High to success, and
    /// any other value to the muted style.
    /// </summary>
    private static (string BrushKey, string SoftBrushKey, string IconKey) ConfidenceBrushes(
        ProjectHealthConfidence c,
        double? overallScore)
    {
        if (overallScore.HasValue)
        {
            var score = overallScore.Value;
            if (score >= 0.75)
            {
                return ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved");
            }

            if (score >= 0.60)
            {
                return ("WarningBrush", "WarningSoftBrush", "fa-solid fa-triangle-exclamation");
            }

            return ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-circle-xmark");
        }

        return c switch
        {
            ProjectHealthConfidence.Medium => ("AccentBrush", "AccentSoftBrush", "fa-solid fa-circle-info"),
            ProjectHealthConfidence.High => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
            _ => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-circle-info")
        };
    }

    /// <summary>
    /// Several metrics share one label key. Metrics that are not listed, such as LaunchPeakCpu,
    /// fall through to the CPU label.
    /// </summary>
    private static string MetricLabelKey(AnomalyMetric metric)
        => metric switch
        {
            AnomalyMetric.Cpu => "ProjectBaseline_MetricLabel_Cpu",
            AnomalyMetric.MemoryAvg
                or AnomalyMetric.MemoryPeak
                or AnomalyMetric.LaunchPeakMemory => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.NetworkReceived
                or AnomalyMetric.NetworkSent => "ProjectBaseline_MetricLabel_Network",
            AnomalyMetric.DiskRead
                or AnomalyMetric.DiskWrite => "ProjectBaseline_MetricLabel_Disk",
            AnomalyMetric.LaunchDuration => "ProjectBaseline_MetricLabel_Launch",
            AnomalyMetric.GpuPercent
                or AnomalyMetric.GpuDedicatedVram
                or AnomalyMetric.GpuSharedVram => "ProjectBaseline_MetricLabel_Gpu",
            _ => "ProjectBaseline_MetricLabel_Cpu"
        };

    /// <summary>
    /// With no rollup or no scored metrics, it clears every count, width and the detail text so the
    /// view hides the bar. Otherwise it scales each count to a share of a 240 px bar and builds a
    /// detail line from the non-zero counts only. The expander is collapsed only on the success
    /// path.
    /// </summary>
    private void BuildRollup(ProjectHealth h)
    {
        var roll = h.Rollup;
        if (roll == null || !roll.HasScoredMetrics)
        {
            HasRollup = false;
            RollupStableCount = 0;
            RollupWatchCount = 0;
            RollupRegressionCount = 0;
            RollupIgnoredCount = 0;
            RollupRegressionWidth = 0;
            RollupWatchWidth = 0;
            RollupStableWidth = 0;
            RollupIgnoredWidth = 0;
            RollupDetail = string.Empty;
            return;
        }

        RollupStableCount = roll.StableCount;
        RollupWatchCount = roll.WatchCount;
        RollupRegressionCount = roll.RegressionCount;
        RollupIgnoredCount = roll.IgnoredCount;

        const double bar = 240;

        var total = roll.Total;
        if (total > 0)
        {
            // Each segment is proportional to its count over roll.Total, so with Total 10 and 2
            // regressions the regression segment is 240 * 2 / 10 = 48 px. The total > 0 check
            // keeps the division from producing NaN or infinity.
            RollupRegressionWidth = bar * roll.RegressionCount / total;
            RollupWatchWidth = bar * roll.WatchCount / total;
            RollupStableWidth = bar * roll.StableCount / total;
            RollupIgnoredWidth = bar * roll.IgnoredCount / total;
        }
        else
        {
            RollupRegressionWidth = 0;
            RollupWatchWidth = 0;
            RollupStableWidth = 0;
            RollupIgnoredWidth = 0;
        }

        // Parts are added in the order regression, watch, stable, ignored, and zero counts are
        // skipped, so the line never says "0 …".
        var parts = new List<string>(4);
        if (roll.RegressionCount > 0)
        {
            parts.Add(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("VerdictRollup_RegressionFmt"),
                roll.RegressionCount));
        }

        if (roll.WatchCount > 0)
        {
            parts.Add(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("VerdictRollup_WatchFmt"),
                roll.WatchCount));
        }

        if (roll.StableCount > 0)
        {
            parts.Add(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("VerdictRollup_StableFmt"),
                roll.StableCount));
        }

        if (roll.IgnoredCount > 0)
        {
            parts.Add(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("VerdictRollup_IgnoredFmt"),
                roll.IgnoredCount));
        }

        RollupDetail = string.Join(" · ", parts);
        HasRollup = true;
        IsRollupExpanded = false;
    }

    /// <summary>
    /// NaN and negative scores are treated as 0 before both the label and the marker are computed.
    /// The gauge is always shown once this runs, and the expander is collapsed.
    /// </summary>
    private void BuildRegressionLoadGauge(ProjectHealth h)
    {
        var score = h.PrimaryImpactPercent;
        if (double.IsNaN(score) || score < 0)
        {
            score = 0;
        }

        // Invariant culture keeps the decimal point fixed, so a score of 2 reads "2.0 / 4.0" in
        // every locale.
        RegressionLoadLabel = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:0.0} / {1:0.0}", score, 4.0);

        // The label reads against 4, but the marker bar spans 0–8; scores
        // above 8 pin the marker to the end of the bar.
        const double scaleMax = 8.0;
        const double barWidth = 240.0;
        var clampedScore = score > scaleMax ? scaleMax : score;
        // Worked example: score 2 gives (2 / 8) * 240 - 2 = 58 px; score 10 is clamped to 8 and
        // gives 238 px; score 0 gives -2, which is then raised to 0.
        var fillablePx = ((clampedScore / scaleMax) * barWidth) - 2; // 2 px slack: stay inside rounded ends
        if (fillablePx < 0)
        {
            fillablePx = 0;
        }

        // The marker is placed by its left margin alone.
        RegressionLoadMarkerMargin = new Avalonia.Thickness(fillablePx, 0, 0, 0);
        HasRegressionLoad = true;
        IsRegressionLoadExpanded = false;
    }

    /// <summary>
    /// With no selection report, or one with zero candidates, the summary is hidden and both text
    /// fields are emptied.
    /// </summary>
    private void BuildSelectionSummary(ProjectHealth h)
    {
        var sr = h.Selection;
        if (sr == null || sr.TotalCandidates == 0)
        {
            HasSelectionSummary = false;
            SelectionHeadline = string.Empty;
            SelectionExclusionDetail = string.Empty;
            return;
        }

        var culture = System.Globalization.CultureInfo.CurrentCulture;

        // The headline grows by appending " · " segments. With 5 of 8 candidates eligible, a
        // 30-day window and the Solid band, it has the count part, the window part and the band
        // label, in that order.
        var headline = string.Format(
            culture,
            Loc.Get("PriorSelection_HeadlineFmt"),
            sr.EligibleCount,
            sr.TotalCandidates);

        if (sr.EligibleCount > 0 && sr.ActiveWindowDays > 0)
        {
            var windowPart = string.Format(
                culture,
                Loc.Get("PriorSelection_WindowFmt"),
                sr.ActiveWindowDays);
            headline = $"{headline} · {windowPart}";
        }

        // The band label is added only when some run was eligible. Any band value not listed,
        // including Smoke, uses the Smoke label.
        if (sr.EligibleCount > 0)
        {
            var bandKey = sr.SelectedBand switch
            {
                QualityBand.Premium  => "PriorSelection_Band_Premium",
                QualityBand.Solid    => "PriorSelection_Band_Solid",
                QualityBand.Standard => "PriorSelection_Band_Standard",
                QualityBand.Lean     => "PriorSelection_Band_Lean",
                QualityBand.Brief    => "PriorSelection_Band_Brief",
                _                    => "PriorSelection_Band_Smoke",
            };
            headline = $"{headline} · {Loc.Get(bandKey)}";
        }

        // The median quality of the compared runs is shown only when it
        // drops below 0.85, as a sign that the baseline is less trustworthy;
        // otherwise it stays hidden as redundant with the eligible count.
        if (sr.EligibleCount > 0 && sr.MedianQualityWeight < 0.85)
        {
            var medianPart = string.Format(
                culture,
                Loc.Get("PriorSelection_MedianQualityFmt"),
                sr.MedianQualityWeight);
            headline = $"{headline} · {medianPart}";
        }

        SelectionHeadline = headline;

        // Exclusion parts follow a fixed order and skip zero counts, so the detail can be an empty
        // string while the summary is still shown.
        var parts = new List<string>(4);
        if (sr.WeakSteadyStateCount > 0)
        {
            parts.Add(string.Format(
                culture,
                Loc.Get("PriorSelection_WeakSteadyStateFmt"),
                sr.WeakSteadyStateCount));
        }

        if (sr.ExcludedTooOld > 0)
        {
            parts.Add(string.Format(
                culture,
                Loc.Get("PriorSelection_Excluded_TooOldFmt"),
                sr.ExcludedTooOld));
        }

        if (sr.ExcludedWorkloadMismatch > 0)
        {
            parts.Add(string.Format(
                culture,
                Loc.Get("PriorSelection_Excluded_WorkloadFmt"),
                sr.ExcludedWorkloadMismatch));
        }

        if (sr.ExcludedNoUsableData > 0)
        {
            parts.Add(string.Format(
                culture,
                Loc.Get("PriorSelection_Excluded_NoDataFmt"),
                sr.ExcludedNoUsableData));
        }

        SelectionExclusionDetail = string.Join(" · ", parts);
        HasSelectionSummary = true;
    }

    /// <summary>
    /// The collection is cleared first, so rows from an earlier session never mix with the new
    /// ones, even when the method returns early.
    /// </summary>
    private void BuildConfidenceBreakdown(ProjectHealth h)
    {
        ConfidenceFactors.Clear();
        var cb = h.ConfidenceReport;
        if (cb == null || cb.Factors.Count == 0)
        {
            HasConfidenceBreakdown = false;
            ConfidenceOverallLabel = string.Empty;
            return;
        }

        foreach (var factor in cb.Factors)
        {
            ConfidenceFactors.Add(new ConfidenceFactorRowViewModel(factor));
        }

        HasConfidenceBreakdown = true;
        // OverallScore is multiplied by 100 before formatting, so a score of 0.82 is passed as 82.
        ConfidenceOverallLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ConfidenceBreakdown_OverallFmt"),
            cb.OverallScore * 100.0);

        // Surface the breakdown collapsed by default — the headline chip above
        // already signals confidence. The expander is a "click to inspect"
        // affordance for the underlying math.
        IsConfidenceBreakdownExpanded = false;
    }

    // Spread hint only fires when the shorter duration is below 0.7 of the longer — for
    // matched-duration comparisons it's noise. We need both target and
    // baseline duration to be known and positive — otherwise the hint
    // contributes nothing.
    private void BuildDurationSpreadHint(ProjectHealth h)
    {
        // Worked example: a 600 s latest session against a 1200 s prior median gives 600 / 1200 =
        // 0.5, which is below 0.7, so the hint reads "10 min" against "20 min". With 1000 s
        // against 1200 s the ratio is about 0.83 and the hint is hidden. Taking min over max makes
        // the test symmetric, so it does not matter which run is longer.
        if (h.LatestSessionDurationSeconds is not { } target
            || h.PriorMedianDurationSeconds is not { } prior
            || prior <= 0
            || target <= 0
            || Math.Min(target, prior) / Math.Max(target, prior) >= 0.7)
        {
            ComparisonDurationHint = string.Empty;
            HasComparisonDurationHint = false;
            return;
        }

        ComparisonDurationHint = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionDetail_ComparisonDurationSpreadFmt"),
            FormatDurationSeconds(target),
            FormatDurationSeconds(prior));
        HasComparisonDurationHint = true;
    }

    /// <summary>
    /// Worked example: 5400 s gives "1.5 h", 600 s gives "10 min", 45 s gives "45 s". Minutes and
    /// seconds have no decimal places, while hours keep one.
    /// </summary>
    private static string FormatDurationSeconds(double seconds)
    {
        if (seconds >= 3600d)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} h", seconds / 3600d);
        }

        return seconds >= 60d
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} min", seconds / 60d)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} s", seconds);
    }

    /// <summary>
    /// Only the first impact whose metric matches is used, and at most its first two reasons become
    /// chips. If that impact has no reasons the method returns with the collection left empty, and
    /// later impacts for the same metric are not examined. If no impact matches, the collection is
    /// simply left cleared.
    /// </summary>
    private static void RebuildReasonChips(
        ObservableCollection<MetricReasonChipViewModel> target,
        IReadOnlyList<MetricImpact> impacts,
        AnomalyMetric metric)
    {
        target.Clear();
        foreach (var imp in impacts)
        {
            if (imp.Metric != metric) continue;
            var reasons = imp.Reasons;
            if (reasons is null || reasons.Count == 0) return;
            var limit = Math.Min(2, reasons.Count);
            for (var i = 0; i < limit; i++)
            {
                target.Add(new MetricReasonChipViewModel(
                    metric,
                    reasons[i],
                    imp.ObservedValue,
                    imp.BaselineValue,
                    imp.RobustZ));
            }
            return;
        }
    }

    // Presentation for a DeltaPercent, routed through DeltaPresenter. The trend
    // picks the icon; increases with a reliable percent are graded by percent
    // magnitude, increases without one by the metric-specific absolute floor,
    // and decreases read as success.
    private static void ApplySmartDelta(
        AnomalyMetric metric,
        double? deltaPercent,
        double? baseline,
        double? observed,
        out string text,
        out string icon,
        out string brushKey,
        out string detail)
    {
        // Floors taken from RegressionWeights.Default are passed to the presenter here.
        // AbsoluteSeverityBrush reads the same defaults, so both use one set of thresholds.
        var presentation = DeltaPresenter.Build(
            metric,
            deltaPercent,
            baseline,
            observed,
            DeltaPresenterOptions.Default.WithDefaultFloors(RegressionWeights.Default));

        text = presentation.PrimaryLabel;
        detail = presentation.SecondaryLabel ?? string.Empty;

        // Flat trends and any unrecognised trend return at once with the muted style. Only Up and
        // Down go on to colour grading.
        switch (presentation.Trend)
        {
            case DeltaTrend.Flat:
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            case DeltaTrend.Up:
                icon = "fa-solid fa-arrow-up";
                break;
            case DeltaTrend.Down:
                icon = "fa-solid fa-arrow-down";
                break;
            default:
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
        }

        if (presentation.PercentDelta is double pct)
        {
            if (presentation.Trend == DeltaTrend.Up)
            {
                // ≥ 30 % rises become high; 15–30 % medium; smaller stays muted.
                // Decreases are intentionally colored as success — see below.
                brushKey = pct >= 30.0 ? "ErrorBrush"
                    : pct >= 15.0 ? "WarningBrush"
                    : "TextMutedBrush";
            }
            else
            {
                // All metrics treat Decrease as success.
                brushKey = "SuccessBrush";
            }
            return;
        }

        // This is reached only when the presenter gave no percent, for example when there was no
        // usable baseline to divide by.
        brushKey = presentation.Trend == DeltaTrend.Up
            ? AbsoluteSeverityBrush(metric, presentation.AbsoluteDelta)
            : "SuccessBrush";
    }

    // Severity from the absolute-delta floors of RegressionWeights.Default:
    // at least 3 floors is an error, at least 1 floor a warning.
    private static string AbsoluteSeverityBrush(AnomalyMetric metric, double? absDelta)
    {
        // A missing absolute delta gives the muted style. The sign is dropped, so only the size of
        // the change counts.
        if (absDelta is not { } v)
        {
            return "TextMutedBrush";
        }

        var magnitude = Math.Abs(v);
        // Metrics not listed here, such as LaunchDuration and the GPU metrics, use a floor of 1.0,
        // so their raw magnitude is compared against 1 and 3.
        var floor = metric switch
        {
            AnomalyMetric.Cpu => RegressionWeights.Default.CpuFloorPercent,
            AnomalyMetric.LaunchPeakCpu => RegressionWeights.Default.CpuFloorPercent,
            AnomalyMetric.MemoryAvg => RegressionWeights.Default.MemoryFloorBytes,
            AnomalyMetric.MemoryPeak => RegressionWeights.Default.MemoryFloorBytes,
            AnomalyMetric.LaunchPeakMemory => RegressionWeights.Default.MemoryFloorBytes,
            AnomalyMetric.NetworkReceived => RegressionWeights.Default.NetworkFloorBytesPerSec,
            AnomalyMetric.NetworkSent => RegressionWeights.Default.NetworkFloorBytesPerSec,
            AnomalyMetric.DiskRead => RegressionWeights.Default.DiskFloorBytesPerSec,
            AnomalyMetric.DiskWrite => RegressionWeights.Default.DiskFloorBytesPerSec,
            _ => 1.0,
        };

        // A zero or negative floor would make the ratio meaningless or infinite, so it is shown as
        // muted instead.
        if (floor <= 0)
        {
            return "TextMutedBrush";
        }

        // Worked example: with a floor of F, a delta of 1.5 F gives ratio 1.5 and WarningBrush,
        // and a delta of 4 F gives ErrorBrush.
        var ratio = magnitude / floor;
        return ratio >= 3.0 ? "ErrorBrush"
            : ratio >= 1.0 ? "WarningBrush"
            : "TextMutedBrush";
    }

    /// <summary>
    /// Used for CPU and GPU percentages: 12.34 gives "12.3 %", and null gives "—".
    /// </summary>
    private static string FormatCpu(double? value) =>
        value is { } v ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} %", v) : "—";

    // Surface 0 / null as "—" rather than "0 KB" — sessions that didn't
    // populate a metric (e.g. .NET heap on non-.NET events) should not
    // read as if the process ran out of memory.
    private static string FormatBytes(long? bytes)
    {
        if (bytes is not { } v || v <= 0)
        {
            return "—";
        }

        // Uses binary 1024-based units. 1536 bytes gives "1.5 KB", and 512 bytes gives "0.5 KB",
        // because values below 1 KB still use the KB form.
        if (v >= 1024L * 1024L * 1024L) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} GB", v / (1024.0 * 1024.0 * 1024.0)); }
        if (v >= 1024L * 1024L) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} MB", v / (1024.0 * 1024.0)); }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} KB", v / 1024.0);
    }

    private static string FormatBytesPerSec(long? bps)
    {
        // Same null-or-zero coalescing as FormatBytes.
        if (bps is not { } v || v <= 0)
        {
            return "—";
        }
        // FormatBytes adds the unit, so 2,097,152 gives "2 MB/s".
        return FormatBytes(v) + "/s";
    }

    /// <summary>
    /// Worked example: 999 gives "999 ms" and 1500 gives "1.5 s".
    /// </summary>
    private static string FormatDurationMs(int ms)
    {
        if (ms < 1000) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ms", ms); }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} s", ms / 1000.0);
    }

    // Turn the top regression into two short lines:
    //   line 1 — WHAT got worse, with baseline and observed values when known.
    //   line 2 — HOW MUCH: the signed delta percent and the robust z-score.
    private (string Line1, string Line2) BuildVerdictLines(MetricImpact worst)
    {
        var label = Loc.Get(MetricLabelKey(worst.Metric));

        // Line 1: metric label with humanized baseline and observed values;
        // just the label when either value is missing.
        var line1 = worst.BaselineValue is { } b && worst.ObservedValue is { } o
            ? string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("ProjectBaseline_HeadlineValuesFmt"),
                label,
                FormatImpactValue(worst.Metric, b),
                FormatImpactValue(worst.Metric, o))
            : label;

        // Never hardcode "+" against a DeltaPercent that could be negative:
        // the sign is chosen explicitly.
        var line2 = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ProjectBaseline_HeadlineDeltaFmt"),
            FormatSignedPercent(worst.DeltaPercent),
            worst.RobustZ);
        return (line1, line2);
    }

    /// <summary>
    /// The sign comes from the value itself, and the magnitude is formatted without its own sign. A
    /// negative value uses the Unicode minus (U+2212), so -12.34 gives "−12.3 %", and 0 gives "+0
    /// %".
    /// </summary>
    private static string FormatSignedPercent(double? value) =>
        value is not { } p
            ? "—"
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:0.#} %", p >= 0 ? "+" : "−", Math.Abs(p));

    // "CPU: 4 % → 350 %" values for the regression headline. Reuses the
    // existing formatters so the same rules apply as elsewhere in the UI
    // (memory/disk rates in human units, CPU as %, LaunchDuration as ms/s).
    private static string FormatImpactValue(AnomalyMetric metric, double value) => metric switch
    {
        AnomalyMetric.Cpu
            or AnomalyMetric.LaunchPeakCpu
            or AnomalyMetric.GpuPercent => FormatCpu(value),
        AnomalyMetric.MemoryAvg
            or AnomalyMetric.MemoryPeak
            or AnomalyMetric.LaunchPeakMemory
            or AnomalyMetric.GpuDedicatedVram
            or AnomalyMetric.GpuSharedVram => FormatBytes((long)value),
        AnomalyMetric.DiskRead
            or AnomalyMetric.DiskWrite
            or AnomalyMetric.NetworkReceived
            or AnomalyMetric.NetworkSent => FormatBytesPerSec((long)value),
        AnomalyMetric.LaunchDuration => FormatDurationMs((int)value),
        _ => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
    };

    // Average interval between spikes when at least one spike was seen,
    // otherwise an explicit "no spikes" label rather than a misleading "—".
    private static string SpikeIntervalLabel(int count, double? avgSeconds)
    {
        return count > 0 ? FormatIntervalSeconds(avgSeconds) : Loc.Get("SessionDetail_NoSpikes");
    }

    /// <summary>
    /// Unlike FormatDurationSeconds, minutes keep one decimal place here: 90 s gives "1.5 min".
    /// </summary>
    private static string FormatIntervalSeconds(double? secs)
    {
        if (secs is not { } v)
        {
            return "—";
        }

        if (v >= 3600.0) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} h", v / 3600.0); }
        if (v >= 60.0) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} min", v / 60.0); }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} s", v);
    }

    /// <summary>
    /// An open session, one with no end time, has no duration and shows "—".
    /// </summary>
    private static string FormatDuration(DateTimeOffset start, DateTimeOffset? end)
    {
        if (end is null)
        {
            return "—";
        }

        var span = end.Value - start;
        if (span.TotalHours >= 1)
        {
            // Hours are truncated from the total, and minutes are zero-padded: a span of 3725 s
            // gives "1h 02m".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}h {1:00}m", (int)span.TotalHours, span.Minutes);
        }

        // Spans under an hour show whole minutes and padded seconds: 95 s gives "1m 35s".
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}m {1:00}s", (int)span.TotalMinutes, span.Seconds);
    }
}
