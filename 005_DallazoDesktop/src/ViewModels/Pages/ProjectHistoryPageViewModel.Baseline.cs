/*
 * Turns a project's baseline, health, long-term trend and branch-comparison results into the
 * strings, icon names and brush resource keys that the history page binds to. ApplyBaseline is the
 * main entry: it fills the baseline medians, health labels, per-metric deltas and "vs usual"
 * trends, then builds the regression banner by reusing those already-set labels, so the banner
 * step has to stay last. Per-metric rendering goes through ApplySmartMetricDelta and
 * ApplyBaselineTrend, which both ask DeltaPresenter for a verdict using the default regression
 * floors and share the 15 % / 30 % severity thresholds. Checks on _gate hide the trend arrows, the
 * long-term card and the branch comparison. Absent values render as an em dash or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Builds the five metric-load cards from sessions in chronological order; GPU data is
    /// requested only when the current project opts in, and counts as off when no project is
    /// loaded.
    /// </summary>
    private void BuildBaselineMetricTrends(IReadOnlyList<PersistedSession> chronological)
    {
        var metrics = _comparison.BuildMetricLoad(chronological, _project?.IncludeGpu ?? false);
        // A single readiness flag is derived from the first metric's series and handed to every
        // card, so all five cards agree on whether there is enough data; an empty metric list
        // makes it false.
        var enough = metrics.Count > 0 && metrics[0].Series.Count >= 1;
        CpuMetricCard = BuildMetricCard(AnomalyMetric.Cpu, metrics, enough);
        RamMetricCard = BuildMetricCard(AnomalyMetric.MemoryAvg, metrics, enough);
        NetworkMetricCard = BuildMetricCard(AnomalyMetric.NetworkSent, metrics, enough);
        LaunchMetricCard = BuildMetricCard(AnomalyMetric.LaunchDuration, metrics, enough);
        GpuMetricCard = BuildMetricCard(AnomalyMetric.GpuPercent, metrics, enough);
    }

        /// <summary>
        /// Produces the small "vs usual" arrow, its colour and caption for one baseline card. It
        /// shares ApplySmartMetricDelta's severity rules but adds a plan gate and also treats an
        /// Unknown trend as neutral.
        /// </summary>
        private void ApplyBaselineTrend(AnomalyMetric metric, double? deltaPercent, double? baseline, double? observed,
            out string text, out string icon, out string brushKey)
        {
            // When the plan does not show regression verdicts, every card gets the neutral dash
            // before DeltaPresenter is even consulted.
            if (!_gate.CanSeeRegressionVerdict)
            {
                text = string.Empty;
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            }

            // DeltaPresenter decides whether the change is shown as a percent or as an absolute
            // gap, based on the default per-metric floors from RegressionWeights.
            var d = DeltaPresenter.Build(
                metric,
                deltaPercent,
                baseline,
                observed,
                DeltaPresenterOptions.Default.WithDefaultFloors(RegressionWeights.Default));

            // No direction, or no presentable delta, yields the same neutral dash and empty text
            // as the gated case.
            if (d.Trend is DeltaTrend.Unknown or DeltaTrend.Flat
                || d.Mode == DeltaPresentationMode.Unavailable)
            {
                text = string.Empty;
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            }

            // Only an Up trend counts as worse; every other remaining trend gets the down arrow
            // and the success colour.
            var worsened = d.Trend == DeltaTrend.Up;
            icon = worsened ? "fa-solid fa-arrow-up" : "fa-solid fa-arrow-down";
            if (!worsened)
                brushKey = "SuccessBrush";
            else if (d.PercentDelta is { } mag)
            {
                // Percent presentation: for example a 22 % rise gives WarningBrush, 35 % gives
                // ErrorBrush, and 10 % stays muted.
                brushKey = mag >= 30 ? "ErrorBrush"
                    : mag >= 15 ? "WarningBrush"
                    : "TextMutedBrush";
            }
            else
            {
                // Absolute presentation has no percent, so the colour comes from how far the gap
                // goes past the metric's floor.
                brushKey = AbsoluteSeverityBrush(metric, d.AbsoluteDelta);
            }

            // The caption wraps DeltaPresenter's primary label in the localised "vs usual" format;
            // it is only built when a direction was found.
            text = string.Format(CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_TrendVsUsualFmt"),
                d.PrimaryLabel);
        }

        /// <summary>
        /// Puts the four baseline trend rows that ApplyBaseline fills (CPU, RAM, network, GPU) back
        /// to the neutral dash with empty text.
        /// </summary>
        private void ClearBaselineHealthTrends()
        {
            BaselineCpuTrendText = string.Empty;
            BaselineCpuTrendIcon = "fa-solid fa-minus";
            BaselineCpuTrendBrushKey = "TextMutedBrush";
            BaselineRamTrendText = string.Empty;
            BaselineRamTrendIcon = "fa-solid fa-minus";
            BaselineRamTrendBrushKey = "TextMutedBrush";
            BaselineNetworkTrendText = string.Empty;
            BaselineNetworkTrendIcon = "fa-solid fa-minus";
            BaselineNetworkTrendBrushKey = "TextMutedBrush";
            BaselineGpuTrendText = string.Empty;
            BaselineGpuTrendIcon = "fa-solid fa-minus";
            BaselineGpuTrendBrushKey = "TextMutedBrush";
        }

        /// <summary>
        /// Publishes the regression baseline and the latest run's health against it: the prior
        /// window's medians, the health status, confidence and per-metric deltas, the "vs usual"
        /// rows, the confidence breakdown and the regression banner. A null summary (no scoreable
        /// history, or a failed read) puts every baseline surface back to its empty state.
        /// </summary>
        private void ApplyBaseline(ProjectBaselineSummary? summary)
        {
            // A null summary makes both the baseline and the health null, so every later branch
            // falls to its empty state.
            var baseline = summary?.Baseline;
            var h = summary?.Health;
            HasBaseline = baseline is not null;

            // Shows how many sessions fed the baseline against the window size, or an em dash with
            // no baseline.
            BaselineWindowLabel = baseline is null ? "—" : string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_WindowFmt"),
                baseline.WindowCount, baseline.WindowSize);
            // Primary medians fall back to an em dash when absent, while the secondary CPU cores
            // and frequency lines fall back to an empty string so they disappear instead.
            BaselineCpuLabel = baseline?.MedianAvgCpuPercent is { } cpu ? FormatPercent(cpu) : "—";
            BaselineCpuCoresLabel = baseline?.MedianCpuCoresUsed is { } cores
                ? string.Format(CultureInfo.CurrentCulture, Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_CoresFmt"), FormatCores(cores))
                : string.Empty;
            BaselineCpuFrequencyLabel = baseline?.MedianCpuFrequencyMhz is { } mhz ? FormatFrequency(mhz) : string.Empty;
            BaselineRamLabel = baseline?.MedianAvgMemoryBytes is { } ram ? FormatBytes(ram) : "—";
            BaselineNetworkLabel = baseline?.MedianAvgNetworkBytesPerSec is { } net ? FormatBytesPerSec(net) : "—";
            BaselineLaunchLabel = baseline?.MedianLaunchDurationMs is { } launch ? FormatDurationMs(launch) : "—";
            BaselineGpuVramLabel = baseline?.MedianVramDedicatedBytes is { } vram ? FormatBytes(vram) : "—";
            // Drives whether the launch median row is shown at all, separately from its label
            // text.
            BaselineHasLaunch = baseline?.MedianLaunchDurationMs is not null;

            // The three status flags come from the same Status value, so at most one of them is
            // true at a time.
            HasHealth = h is not null;
            IsCollectingBaseline = h?.Status == ProjectHealthStatus.Collecting;
            IsUnavailableBaseline = h?.Status == ProjectHealthStatus.Unavailable;
            IsBaselineFirstRun = h?.Status == ProjectHealthStatus.Baseline;
            // The first-run summary is only built for the Baseline status; every other status
            // clears it.
            BaselineFirstRunSummary = h is not null && IsBaselineFirstRun ? BuildFirstRunSummary(h) : string.Empty;

            // Without health data every health surface is reset here and the method stops before
            // any delta, trend or banner work.
            if (h is null)
            {
                HealthStatusLabel = "—";
                HealthSummaryLabel = "—";
                (HealthStatusBrushKey, HealthStatusSoftBrushKey, HealthStatusIconValue) =
                    ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-circle-check");
                HealthWorstImpactLabel = string.Empty;
                HealthConfidenceLabel = string.Empty;
                HealthSampleSizeLabel = string.Empty;
                IsLowConfidence = false;
                IsRegressionBannerVisible = false;
                // The breakdown rows have to be cleared here because BuildConfidenceBreakdown,
                // which otherwise clears them, is not reached on this path.
                ConfidenceFactors.Clear();
                HasConfidenceBreakdown = false;
                ClearBaselineHealthTrends();
                return;
            }

            // Status and summary are localisation keys; the summary key comes from the health
            // result itself rather than from a local mapping.
            HealthStatusLabel = Dallazo.Desktop.Localization.Loc.Get(StatusLabelKey(h.Status));
            HealthSummaryLabel = Dallazo.Desktop.Localization.Loc.Get(h.SummaryKey);
            (HealthStatusBrushKey, HealthStatusSoftBrushKey, HealthStatusIconValue) = StatusBrushes(h.Status);
            // Impacts come worst first; the label shows only a positive weighted impact.
            var worst = h.Impacts.Count > 0 && h.Impacts[0].WeightedImpact > 0 ? h.Impacts[0] : null;
            // The worst-impact line passes the metric's localised name and its robust z-score into
            // the format; it stays empty when no impact is positive.
            HealthWorstImpactLabel = worst is null ? string.Empty : string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_WorstImpactFmt"),
                Dallazo.Desktop.Localization.Loc.Get(MetricLabelKey(worst.Metric)),
                worst.RobustZ);

            // The text uses the discrete confidence level, while the colour prefers the report's
            // overall score when one exists, so the two can differ.
            HealthConfidenceLabel = Dallazo.Desktop.Localization.Loc.Get(ConfidenceLabelKey(h.Confidence));
            (HealthConfidenceBrushKey, HealthConfidenceSoftBrushKey, HealthConfidenceIconValue) =
                ConfidenceBrushes(h.Confidence, h.ConfidenceReport?.OverallScore);
            // The sample-size line shows the number of sessions the health was scored on, and is
            // reused below as the banner context.
            HealthSampleSizeLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_SampleSizeFmt"),
                h.WindowCount);
            IsLowConfidence = h.Confidence == ProjectHealthConfidence.Low;
            // Rebuilds the per-factor confidence rows for this health result and resets the
            // breakdown to collapsed.
            BuildConfidenceBreakdown(h);

            // Each metric card receives text, icon, brush and detail from one DeltaPresenter call,
            // and the results are copied into the bound properties as a tuple. These cards are not
            // gated by plan, unlike the "vs usual" trends below.
            ApplySmartMetricDelta(AnomalyMetric.Cpu, h.CpuDeltaPercent, h.BaselineCpuPercent, h.LatestCpuPercent,
                out var cpuText, out var cpuIcon, out var cpuBrush, out var cpuDetail);
            (HealthCpuDeltaText, HealthCpuDeltaIcon, HealthCpuDeltaBrushKey, HealthCpuDeltaDetail) = (cpuText, cpuIcon, cpuBrush, cpuDetail);
            ApplySmartMetricDelta(AnomalyMetric.MemoryAvg, h.MemoryDeltaPercent, h.BaselineMemoryBytes, h.LatestMemoryBytes,
                out var ramText, out var ramIcon, out var ramBrush, out var ramDetail);
            (HealthRamDeltaText, HealthRamDeltaIcon, HealthRamDeltaBrushKey, HealthRamDeltaDetail) = (ramText, ramIcon, ramBrush, ramDetail);
            ApplySmartMetricDelta(AnomalyMetric.NetworkSent, h.NetworkDeltaPercent, h.BaselineNetworkBytesPerSec, h.LatestNetworkBytesPerSec,
                out var netText, out var netIcon, out var netBrush, out var netDetail);
            (HealthNetworkDeltaText, HealthNetworkDeltaIcon, HealthNetworkDeltaBrushKey, HealthNetworkDeltaDetail) = (netText, netIcon, netBrush, netDetail);
            ApplySmartMetricDelta(AnomalyMetric.DiskRead, h.DiskDeltaPercent, h.BaselineDiskBytesPerSec, h.LatestDiskBytesPerSec,
                out var diskText, out var diskIcon, out var diskBrush, out var diskDetail);
            (HealthDiskDeltaText, HealthDiskDeltaIcon, HealthDiskDeltaBrushKey, HealthDiskDeltaDetail) = (diskText, diskIcon, diskBrush, diskDetail);
            ApplySmartMetricDelta(AnomalyMetric.GpuDedicatedVram, h.VramDeltaPercent, h.BaselineVramBytes, h.LatestVramBytes,
                out var gpuText, out var gpuIcon, out var gpuBrush, out var gpuDetail);
            (HealthGpuDeltaText, HealthGpuDeltaIcon, HealthGpuDeltaBrushKey, HealthGpuDeltaDetail) = (gpuText, gpuIcon, gpuBrush, gpuDetail);
            // The GPU usage card is rendered as the GpuPercent metric from the VRAM usage
            // percentages.
            ApplySmartMetricDelta(AnomalyMetric.GpuPercent, h.VramUsageDeltaPercent, h.BaselineVramUsagePercent, h.LatestVramUsagePercent,
                out var gpuUseText, out var gpuUseIcon, out var gpuUseBrush, out var gpuUseDetail);
            (HealthGpuUsageDeltaText, HealthGpuUsageDeltaIcon, HealthGpuUsageDeltaBrushKey, HealthGpuUsageDeltaDetail) = (gpuUseText, gpuUseIcon, gpuUseBrush, gpuUseDetail);
            // The spike card reads the percent change of the latest run's impact on the spike
            // metric; Core's health has none, so it shows the neutral dash.
            ApplyMetricDelta(null, out var spikeText, out var spikeIcon, out var spikeBrush);
            (HealthSpikeDeltaText, HealthSpikeDeltaIcon, HealthSpikeDeltaBrushKey) = (spikeText, spikeIcon, spikeBrush);

            // Raw lines pair the baseline and latest value, each formatted with the metric's own
            // formatter; the extra lines add an absolute byte or byte-per-second difference where
            // one applies.
            HealthCpuRawLine = FormatRawLine(h.BaselineCpuPercent, h.LatestCpuPercent, FormatPercent);
            HealthCpuExtraLine = FormatCpuExtra(h);
            HealthRamRawLine = FormatRawLine(h.BaselineMemoryBytes, h.LatestMemoryBytes, FormatBytes);
            HealthRamExtraLine = FormatBytesDelta(h.BaselineMemoryBytes, h.LatestMemoryBytes);
            HealthNetworkRawLine = FormatRawLine(h.BaselineNetworkBytesPerSec, h.LatestNetworkBytesPerSec, FormatBytesPerSec);
            HealthNetworkExtraLine = FormatBytesPerSecDelta(h.BaselineNetworkBytesPerSec, h.LatestNetworkBytesPerSec);
            HealthDiskRawLine = FormatRawLine(h.BaselineDiskBytesPerSec, h.LatestDiskBytesPerSec, FormatBytesPerSec);
            HealthDiskExtraLine = FormatBytesPerSecDelta(h.BaselineDiskBytesPerSec, h.LatestDiskBytesPerSec);
            HealthGpuRawLine = FormatRawLine(h.BaselineVramBytes, h.LatestVramBytes, FormatBytes);
            HealthGpuExtraLine = FormatBytesDelta(h.BaselineVramBytes, h.LatestVramBytes);
            HealthGpuUsageRawLine = FormatRawLine(h.BaselineVramUsagePercent, h.LatestVramUsagePercent, FormatPercent);
            // GPU usage has no extra line, so it is always cleared.
            HealthGpuUsageExtraLine = string.Empty;

            // Baseline trends go through ApplyBaselineTrend, which returns neutral values when the
            // plan hides verdicts; disk and GPU usage have no trend row.
            ApplyBaselineTrend(AnomalyMetric.Cpu, h.CpuDeltaPercent, h.BaselineCpuPercent, h.LatestCpuPercent,
                out var cpuTrend, out var cpuTrendIcon, out var cpuTrendBrush);
            (BaselineCpuTrendText, BaselineCpuTrendIcon, BaselineCpuTrendBrushKey) = (cpuTrend, cpuTrendIcon, cpuTrendBrush);
            ApplyBaselineTrend(AnomalyMetric.MemoryAvg, h.MemoryDeltaPercent, h.BaselineMemoryBytes, h.LatestMemoryBytes,
                out var ramTrend, out var ramTrendIcon, out var ramTrendBrush);
            (BaselineRamTrendText, BaselineRamTrendIcon, BaselineRamTrendBrushKey) = (ramTrend, ramTrendIcon, ramTrendBrush);
            ApplyBaselineTrend(AnomalyMetric.NetworkSent, h.NetworkDeltaPercent, h.BaselineNetworkBytesPerSec, h.LatestNetworkBytesPerSec,
                out var netTrend, out var netTrendIcon, out var netTrendBrush);
            (BaselineNetworkTrendText, BaselineNetworkTrendIcon, BaselineNetworkTrendBrushKey) = (netTrend, netTrendIcon, netTrendBrush);
            ApplyBaselineTrend(AnomalyMetric.GpuDedicatedVram, h.VramDeltaPercent, h.BaselineVramBytes, h.LatestVramBytes,
                out var gpuTrend, out var gpuTrendIcon, out var gpuTrendBrush);
            (BaselineGpuTrendText, BaselineGpuTrendIcon, BaselineGpuTrendBrushKey) = (gpuTrend, gpuTrendIcon, gpuTrendBrush);

            // The banner names the verdict only where the plan shows it, and only for Watch and
            // Regression.
            IsRegressionBannerVisible = CanSeeRegressionVerdict
                && h.Status is ProjectHealthStatus.Watch or ProjectHealthStatus.Regression;
            // When hidden, the banner's title, brushes and texts keep whatever they held before;
            // only its visibility changes.
            if (!IsRegressionBannerVisible) return;
            // BannerTitleKey and StatusBrushes are only reached here for Watch or Regression.
            RegressionBannerTitle = Dallazo.Desktop.Localization.Loc.Get(BannerTitleKey(h.Status));
            (RegressionBannerBrushKey, RegressionBannerSoftBrushKey, RegressionBannerIcon) = StatusBrushes(h.Status);
            // These reuse the status, worst-impact and sample-size labels set above, which is why
            // the banner must be built after them.
            RegressionBannerStatusLabel = HealthStatusLabel;
            (RegressionBannerHeadline, RegressionBannerDelta) = worst is null
                ? (HealthSummaryLabel, string.Empty)
                : BuildVerdictLines(worst);
            RegressionBannerSecondaryLine = HealthWorstImpactLabel;
            RegressionBannerContext = HealthSampleSizeLabel;
        }

        // ── Confidence breakdown ──────────────────────────────────────────

        private void BuildConfidenceBreakdown(ProjectHealth h)
        {
            // Rows from the previous result are always dropped first, so a result without a report
            // cannot leave stale factors on screen.
            ConfidenceFactors.Clear();
            var breakdown = h.ConfidenceReport;
            // A missing report or an empty factor list hides the breakdown and clears its overall
            // label.
            if (breakdown is null || breakdown.Factors.Count == 0)
            {
                HasConfidenceBreakdown = false;
                ConfidenceOverallLabel = string.Empty;
                IsConfidenceBreakdownExpanded = false;
                return;
            }

            foreach (var factor in breakdown.Factors)
            {
                // One row view model is added per factor, in the order the report lists them.
                ConfidenceFactors.Add(new ConfidenceFactorRowViewModel(factor));
            }

            HasConfidenceBreakdown = true;
            // The overall score is turned into a percentage before formatting; for example 0.82 is
            // passed as 82.
            ConfidenceOverallLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ConfidenceBreakdown_OverallFmt"),
                breakdown.OverallScore * 100.0);
            // Each rebuild collapses the breakdown, whatever state the user had left it in.
            IsConfidenceBreakdownExpanded = false;
        }

        /// <summary>
        /// Computes a median that ignores zero and negative readings, treating them as missing
        /// samples.
        /// </summary>
        private static double? MedianOrNull(IReadOnlyList<double> values)
        {
            // An empty list, or one with no positive value, returns null instead of a median.
            if (values.Count == 0) return null;
            var nonZero = new List<double>(values.Count);
            // For example [0, 120, 80, 100] passes [120, 80, 100] on to RobustStats.Median.
            foreach (var v in values) if (v > 0) nonZero.Add(v);
            if (nonZero.Count == 0) return null;
            return RobustStats.Median(nonZero);
        }

        // ── 30-day long-term trend card ───────────────────────────────────

        private void ApplyLongTermTrend(ProjectLongTermTrend? trend)
        {
            // The rows are cleared up front, so every exit below leaves the list empty unless
            // trends are added again.
            LongTermTrendRows.Clear();
            // Always derive the spike-trend block from the same
            // ViewModel state so the XAML can bind to it
            // without re-fetching. Produces the localised headline +
            // subline + severity-tinted brush keys; the card itself
            // hides when this is null or the gate disallows it.
            ApplySpikeTrend(trend?.SpikeTrend);

            // If the plan hides long-term trends, both the trend card and the spike block are
            // hidden, overriding the HasSpikeTrend value just set by ApplySpikeTrend.
            if (!_gate.CanSeeLongTermTrend)
            {
                HasLongTermTrends = false;
                HasSpikeTrend = false;
                LongTermHeaderLabel = string.Empty;
                return;
            }

            // Trend rows count only when the trend fired and lists at least one metric; the card
            // can still show for the spike block alone.
            var hasTrends = trend is not null && trend.TrendFired && trend.Trends.Count > 0;
            // This reads HasSpikeTrend as set by ApplySpikeTrend above, so that call must come
            // first.
            if (!hasTrends && !HasSpikeTrend)
            {
                HasLongTermTrends = false;
                LongTermHeaderLabel = string.Empty;
                return;
            }

            if (hasTrends)
            {
                foreach (var metric in trend!.Trends)
                {
                    // Each row gets the metric and the window length so it can phrase its change
                    // over that span.
                    LongTermTrendRows.Add(new LongTermTrendRowViewModel(metric, trend.WindowDays));
                }
            }

            // The header shows the window length in days, with 30 as the fallback when there is no
            // trend object.
            LongTermHeaderLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectLongTermTrend_HeaderFmt"),
                trend?.WindowDays ?? 30);
            HasLongTermTrends = true;
        }

        /// <summary>
        /// Fills the spike-rate block from the spike trend; HasSpikeTrend is set only once every
        /// label and brush key has been written.
        /// </summary>
        private void ApplySpikeTrend(LongTermSpikeTrend? spike)
        {
            // A null spike clears the texts and hides the block; the brush keys and icon keep
            // their previous values.
            if (spike is null)
            {
                HasSpikeTrend = false;
                SpikeTrendHeadline = string.Empty;
                SpikeTrendSubLine = string.Empty;
                SpikeTrendRateLabel = string.Empty;
                return;
            }

            // Headline depends on direction: surge gets the warning
            // phrasing, improving the success phrasing, the rest falls
            // back to the "Rising" copy.
            var headlineKey = spike.Direction switch
            {
                LongTermTrendDirection.StrongIncrease => "ProjectLongTermTrend_SpikeHeadline_Surging",
                LongTermTrendDirection.MildIncrease => "ProjectLongTermTrend_SpikeHeadline_Rising",
                LongTermTrendDirection.Improving => "ProjectLongTermTrend_SpikeHeadline_Improving",
                _ => "ProjectLongTermTrend_SpikeHeadline_Rising",
            };
            // The headline is a localised phrase chosen by direction, with the Rising copy for any
            // direction not listed.
            SpikeTrendHeadline = Dallazo.Desktop.Localization.Loc.Get(headlineKey);
            // The sub-line passes the start rate, end rate, total spike count and window days, in
            // that order, to the format.
            SpikeTrendSubLine = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectLongTermTrend_SpikeSubFmt"),
                FormatRate(spike.SpikesPerDayStart),
                FormatRate(spike.SpikesPerDayEnd),
                spike.TotalSpikes,
                spike.WindowDays);
            // The rate label shows only the end-of-window rate.
            SpikeTrendRateLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectLongTermTrend_SpikeRateFmt"),
                FormatRate(spike.SpikesPerDayEnd));

            // Colours follow direction: strong increase is error, mild increase is warning,
            // improving is success, and anything else is muted with the bolt icon.
            var (brushKey, softBrushKey, icon) = spike.Direction switch
            {
                LongTermTrendDirection.StrongIncrease => ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-triangle-exclamation"),
                LongTermTrendDirection.MildIncrease => ("WarningBrush", "WarningSoftBrush", "fa-solid fa-bolt"),
                LongTermTrendDirection.Improving => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-arrow-trend-down"),
                _ => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-bolt"),
            };
            SpikeTrendBrushKey = brushKey;
            SpikeTrendSoftBrushKey = softBrushKey;
            SpikeTrendIconValue = icon;

            HasSpikeTrend = true;
        }

        /// <summary>
        /// Rates are formatted with the invariant culture, so the decimal separator is always a
        /// dot.
        /// </summary>
        private static string FormatRate(double rate)
        {
            // One decimal place below 1, whole numbers above.
            return rate < 1.0
                ? rate.ToString("0.0", CultureInfo.InvariantCulture)
                : rate.ToString("0", CultureInfo.InvariantCulture);
        }

        // ── Branch comparison ─────────────────────────────────────────────

        private void ApplyKnownBranches(IReadOnlyList<string> branches)
        {
            // The bound collection is refilled in place, so existing bindings to KnownBranches
            // stay attached.
            KnownBranches.Clear();
            foreach (var b in branches)
                KnownBranches.Add(b);
            // A comparison needs the plan's permission and at least two distinct entries to pick
            // from.
            HasBranchComparison = _gate.CanSeeBranchComparison && KnownBranches.Count >= 2;
            // A baseline branch that is no longer in the list is replaced by the first branch, or
            // by null when the list is empty.
            if (!KnownBranches.Contains(SelectedBaselineBranch ?? string.Empty))
                SelectedBaselineBranch = KnownBranches.Count > 0 ? KnownBranches[0] : null;
            // The target is reset when it is missing or equals the baseline. For example, with
            // [main, dev, feat], a baseline of "x" and a target of "main", the baseline becomes
            // main and the target becomes dev.
            if (!KnownBranches.Contains(SelectedTargetBranch ?? string.Empty)
                || string.Equals(SelectedTargetBranch, SelectedBaselineBranch, StringComparison.Ordinal))
            {
                SelectedTargetBranch = KnownBranches.Count > 1 ? KnownBranches[1] : null;
            }
        }

        /// <summary>
        /// The toolkit generates a RunBranchComparisonCommand from this method for the view to bind
        /// to.
        /// </summary>
        [RelayCommand]
        private async Task RunBranchComparisonAsync()
        {
            // Nothing runs without a loaded project and both branches chosen.
            if (_project is null || string.IsNullOrEmpty(SelectedBaselineBranch) || string.IsNullOrEmpty(SelectedTargetBranch))
                return;
            try
            {
                // The page's load token is reused, so cancelling the page load also cancels a
                // running comparison.
                var result = await _branchService.CompareAsync(
                    _project.Id,
                    SelectedBaselineBranch,
                    SelectedTargetBranch,
                    _loadCts?.Token ?? CancellationToken.None);
                // Results are applied only when the call completes; on cancellation the previous
                // result stays on screen, and on any other failure the result section is hidden.
                ApplyBranchComparison(result);
            }
            catch (OperationCanceledException) { /* expected on page switch */ }
            catch { HasBranchComparisonResult = false; }
        }

        private void ApplyBranchComparison(BranchComparison result)
        {
            // The result section becomes visible even when data is insufficient, so the sample
            // counts can explain why no verdict is shown.
            HasBranchComparisonResult = true;
            // The sample label is always filled: baseline count and branch, then target count and
            // branch.
            BranchComparisonSampleLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBranchComparison_SamplesFmt"),
                result.BaselineSessionCount, result.BaselineBranch,
                result.TargetSessionCount, result.TargetBranch);

            // With too little data or no health result, the text labels are cleared, while the
            // status brushes and the per-metric deltas keep their previous values.
            if (!result.HasEnoughData || result.Health is null)
            {
                IsBranchComparisonInsufficient = true;
                BranchComparisonStatusLabel = string.Empty;
                BranchComparisonSummaryLabel = string.Empty;
                BranchComparisonWorstImpactLabel = string.Empty;
                return;
            }
            IsBranchComparisonInsufficient = false;

            var health = result.Health;
            // Status label, brushes and icon use the same mappings as the main baseline health
            // card, so both tabs read alike.
            BranchComparisonStatusLabel = Dallazo.Desktop.Localization.Loc.Get(StatusLabelKey(health.Status));
            BranchComparisonSummaryLabel = Dallazo.Desktop.Localization.Loc.Get(health.SummaryKey);

            var (statusBrush, statusSoft, statusIcon) = StatusBrushes(health.Status);
            BranchComparisonStatusBrushKey = statusBrush;
            BranchComparisonStatusSoftBrushKey = statusSoft;
            BranchComparisonStatusIconValue = statusIcon;

            // Smart per-metric presentation: percent OR honest
            // absolute-with-floor labels through the shared DeltaPresenter.
            ApplySmartMetricDelta(
                AnomalyMetric.Cpu, health.CpuDeltaPercent,
                health.BaselineCpuPercent, health.LatestCpuPercent,
                out var cText, out var cIcon, out var cBrush, out var cDetail);
            // Only CPU, RAM and network are compared between branches.
            BranchCpuDeltaText = cText;
            BranchCpuDeltaIcon = cIcon;
            BranchCpuDeltaBrushKey = cBrush;
            BranchCpuDeltaDetail = cDetail;

            ApplySmartMetricDelta(
                AnomalyMetric.MemoryAvg, health.MemoryDeltaPercent,
                health.BaselineMemoryBytes,
                health.LatestMemoryBytes,
                out var ramText, out var ramIcon, out var ramBrush, out var ramDetail);
            BranchRamDeltaText = ramText;
            BranchRamDeltaIcon = ramIcon;
            BranchRamDeltaBrushKey = ramBrush;
            BranchRamDeltaDetail = ramDetail;

            ApplySmartMetricDelta(
                AnomalyMetric.NetworkSent, health.NetworkDeltaPercent,
                health.BaselineNetworkBytesPerSec, health.LatestNetworkBytesPerSec,
                out var netText, out var netIcon, out var netBrush, out var netDetail);
            BranchNetworkDeltaText = netText;
            BranchNetworkDeltaIcon = netIcon;
            BranchNetworkDeltaBrushKey = netBrush;
            BranchNetworkDeltaDetail = netDetail;

            // Same rule as the main card: only the first impact is considered, and only when its
            // weighted impact is positive.
            if (health.Impacts.Count > 0 && health.Impacts[0].WeightedImpact > 0)
            {
                var worst = health.Impacts[0];
                BranchComparisonWorstImpactLabel = string.Format(
                    CultureInfo.CurrentCulture,
                    Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_WorstImpactFmt"),
                    Dallazo.Desktop.Localization.Loc.Get(MetricLabelKey(worst.Metric)),
                    worst.RobustZ);
            }
            else
            {
                BranchComparisonWorstImpactLabel = string.Empty;
            }
        }

        /// <summary>
        /// Several metrics share one label, for example peak and average memory. Any metric not
        /// listed, such as LaunchPeakCpu, gets the CPU label.
        /// </summary>
        private static string MetricLabelKey(AnomalyMetric metric) => metric switch
        {
            AnomalyMetric.Cpu                      => "ProjectBaseline_MetricLabel_Cpu",
            AnomalyMetric.MemoryAvg                => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.MemoryPeak               => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.NetworkSent              => "ProjectBaseline_MetricLabel_Network",
            AnomalyMetric.NetworkReceived          => "ProjectBaseline_MetricLabel_Network",
            AnomalyMetric.DiskRead                 => "ProjectBaseline_MetricLabel_Disk",
            AnomalyMetric.DiskWrite                => "ProjectBaseline_MetricLabel_Disk",
            AnomalyMetric.LaunchPeakMemory         => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.LaunchDuration           => "ProjectBaseline_MetricLabel_Launch",
            AnomalyMetric.GpuPercent               => "ProjectBaseline_MetricLabel_Gpu",
            AnomalyMetric.GpuSharedVram            => "ProjectBaseline_MetricLabel_Gpu",
            AnomalyMetric.GpuDedicatedVram         => "ProjectBaseline_MetricLabel_Gpu",
            _                                      => "ProjectBaseline_MetricLabel_Cpu",
        };

        /// <summary>
        /// Renders one smart-card delta (text / icon / brush strings)
        /// for the Branch comparison tab's
        /// Earlier → Recent metric rows. Routes through the shared
        /// <see cref="DeltaPresenter"/> so every page displays the same
        /// verdict labels, below-floor hints, and severity colours as
        /// the Live monitor cards, AI Report comparison blocks, and
        /// project Daily summary.
        /// </summary>
        private static void ApplyMetricDelta(double? delta, out string text, out string icon, out string brushKey)
        {
            // The metric is fixed to Cpu and the baseline and observed values are null, so
            // DeltaPresenter has only the percent to work from; the detail string is discarded.
            ApplySmartMetricDelta(AnomalyMetric.Cpu, delta, null, null, out text, out icon, out brushKey, out _);
        }

        /// <summary>
        /// Full smart-card rendering: percent OR honest absolute labels
        /// with floor / severity context.
        /// </summary>
        private static void ApplySmartMetricDelta(
            AnomalyMetric metric,
            double? deltaPercent,
            double? baseline,
            double? observed,
            out string text,
            out string icon,
            out string brushKey,
            out string detail)
        {
            // The presenter's primary and secondary labels are used as they come back; a missing
            // secondary label becomes an empty string.
            var d = DeltaPresenter.Build(
                metric,
                deltaPercent,
                baseline,
                observed,
                DeltaPresenterOptions.Default.WithDefaultFloors(RegressionWeights.Default));

            // Text and detail are set before any branch, so even the neutral case shows
            // DeltaPresenter's label.
            text = d.PrimaryLabel;
            detail = d.SecondaryLabel ?? string.Empty;

            // Only Flat and Unavailable are neutral here; ApplyBaselineTrend also treats Unknown
            // as neutral.
            if (d.Trend == DeltaTrend.Flat
                || d.Mode == DeltaPresentationMode.Unavailable)
            {
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            }

            // The icon is chosen from direction before the colour, so an improving metric still
            // gets the down arrow.
            var worsened = d.Trend == DeltaTrend.Up;
            icon = worsened ? "fa-solid fa-arrow-up" : "fa-solid fa-arrow-down";

            // For absolute presentation (below-floor / no %), brush
            // reflects severity via the strict floor; for percent
            // presentation it reflects the magnitude.
            if (d.Trend == DeltaTrend.Down) { brushKey = "SuccessBrush"; return; }

            // A percent is coloured by size: 15 or more is a warning and 30 or more is an error.
            if (d.PercentDelta is { } mag)
            {
                brushKey = mag >= 30 ? "ErrorBrush"
                    : mag >= 15 ? "WarningBrush"
                    : "TextMutedBrush";
                return;
            }

            // Without a percent, the colour comes from the absolute gap relative to the metric's
            // floor.
            brushKey = AbsoluteSeverityBrush(metric, d.AbsoluteDelta);
        }

        /// <summary>
        /// Colour for an absolute (sub-floor) delta — severity based on
        /// how far the gap goes past the per-metric floor. Warning once
        /// the gap reaches the floor, Error from three times the floor.
        /// </summary>
        private static string AbsoluteSeverityBrush(AnomalyMetric metric, double? absDelta)
        {
            // A missing gap is muted; the gap's sign is dropped, so the size alone sets the
            // colour.
            if (absDelta is not { } gap) return "TextMutedBrush";
            var magnitude = Math.Abs(gap);
            // Floors come from the default regression weights; metrics not listed use 1.0, which
            // makes the raw gap itself the ratio.
            var floor = metric switch
            {
                AnomalyMetric.Cpu                      => RegressionWeights.Default.CpuFloorPercent,
                AnomalyMetric.LaunchPeakCpu            => RegressionWeights.Default.CpuFloorPercent,
                AnomalyMetric.MemoryAvg                => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.MemoryPeak               => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.LaunchPeakMemory         => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.NetworkSent              => RegressionWeights.Default.NetworkFloorBytesPerSec,
                AnomalyMetric.NetworkReceived          => RegressionWeights.Default.NetworkFloorBytesPerSec,
                AnomalyMetric.DiskRead                 => RegressionWeights.Default.DiskFloorBytesPerSec,
                AnomalyMetric.DiskWrite                => RegressionWeights.Default.DiskFloorBytesPerSec,
                AnomalyMetric.GpuPercent               => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.GpuSharedVram            => RegressionWeights.Default.MemoryFloorBytes,
                _ => 1.0,
            };
            // A non-positive floor gives muted instead of dividing by zero or a negative number.
            if (floor <= 0) return "TextMutedBrush";
            // With a floor of 5, for example, a gap of −12 gives a ratio of 2.4, which is
            // WarningBrush; a gap of 16 gives 3.2, which is ErrorBrush.
            var ratio = magnitude / floor;
            return ratio >= 3.0 ? "ErrorBrush"
                : ratio >= 1.0 ? "WarningBrush"
                : "TextMutedBrush";
        }

        /// <summary>
        /// Any status not listed falls back to the Stable label.
        /// </summary>
        private static string StatusLabelKey(ProjectHealthStatus status) => status switch
        {
            ProjectHealthStatus.Stable => "ProjectBaseline_HealthStatus_Stable",
            ProjectHealthStatus.Watch => "ProjectBaseline_HealthStatus_Watch",
            ProjectHealthStatus.Regression => "ProjectBaseline_HealthStatus_Regression",
            ProjectHealthStatus.Collecting => "ProjectBaseline_HealthStatus_Collecting",
            ProjectHealthStatus.Unavailable => "ProjectBaseline_HealthStatus_Unavailable",
            _ => "ProjectBaseline_HealthStatus_Stable",
        };

        /// <summary>
        /// Returns the accent brush, soft background brush and icon for a status; any status not
        /// listed gets the Stable look.
        /// </summary>
        private static (string BrushKey, string SoftBrushKey, string IconValue) StatusBrushes(ProjectHealthStatus status) =>
            status switch
            {
                ProjectHealthStatus.Regression => ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-circle-exclamation"),
                ProjectHealthStatus.Watch => ("WarningBrush", "WarningSoftBrush", "fa-solid fa-triangle-exclamation"),
                ProjectHealthStatus.Stable => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
                ProjectHealthStatus.Collecting => ("AccentBrush", "AccentSoftBrush", "fa-solid fa-hourglass-half"),
                ProjectHealthStatus.Unavailable => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-circle-question"),
                _ => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
            };

        /// <summary>
        /// Only Watch and Regression have their own banner titles; anything else maps to the Stable
        /// title.
        /// </summary>
        private static string BannerTitleKey(ProjectHealthStatus status) => status switch
        {
            ProjectHealthStatus.Watch => "ProjectBaseline_BannerTitle_Watch",
            ProjectHealthStatus.Regression => "ProjectBaseline_BannerTitle_Regression",
            _ => "ProjectBaseline_BannerTitle_Stable",
        };

        /// <summary>
        /// Any level not listed is labelled Low.
        /// </summary>
        private static string ConfidenceLabelKey(ProjectHealthConfidence c) => c switch
        {
            ProjectHealthConfidence.Low => "ProjectBaseline_Confidence_Low",
            ProjectHealthConfidence.Medium => "ProjectBaseline_Confidence_Medium",
            ProjectHealthConfidence.High => "ProjectBaseline_Confidence_High",
            _ => "ProjectBaseline_Confidence_Low",
        };

        private static (string BrushKey, string SoftBrushKey, string IconValue) ConfidenceBrushes(
            ProjectHealthConfidence c,
            double? overallScore)
        {
            // Detailed confidence (when the breakdown is available)
            // drives the colour off the overall score so the
            // banner matches the bar it sits next to. Without a score
            // the discrete confidence level picks the colour.
            if (overallScore is { } score)
            {
                // For example, a score of 0.8 is success, 0.65 is warning and 0.5 is error; a
                // score, when present, overrides the discrete level.
                return score switch
                {
                    >= 0.75 => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
                    >= 0.60 => ("WarningBrush", "WarningSoftBrush", "fa-solid fa-triangle-exclamation"),
                    _ => ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-circle-xmark"),
                };
            }
            // Without a score, Low and any level not listed are muted, Medium uses the accent
            // colour and High is success.
            return c switch
            {
                ProjectHealthConfidence.High => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
                ProjectHealthConfidence.Medium => ("AccentBrush", "AccentSoftBrush", "fa-solid fa-circle-info"),
                _ => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-circle-info"),
            };
        }

        /// <summary>
        /// Uses binary units with one optional decimal and the invariant culture.
        /// </summary>
        private static string FormatBytesPerSec(double bps)
        {
            // Zero or negative rates show an em dash instead of "0 B/s".
            if (bps <= 0) return "—";
            // For example 1536 gives "1.5 KB/s", 2621440 gives "2.5 MB/s" and 512 gives "512 B/s".
            if (bps >= 1024.0 * 1024 * 1024)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} GB/s", bps / (1024.0 * 1024 * 1024));
            if (bps >= 1024.0 * 1024)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} MB/s", bps / (1024.0 * 1024));
            if (bps >= 1024.0)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} KB/s", bps / 1024.0);
            return string.Format(CultureInfo.InvariantCulture, "{0:0} B/s", bps);
        }

        /// <summary>
        /// A null value shows an em dash; otherwise the sign is written separately and the
        /// magnitude is formatted with one optional decimal.
        /// </summary>
        private static string FormatSignedPercent(double? value)
        {
            if (value is null) return "—";
            var v = value.Value;
            // Zero counts as positive, and negatives use the typographic minus; for example −12.34
            // gives "−12.3 %" and 0 gives "+0 %".
            var sign = v >= 0 ? "+" : "−";
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:0.#} %", sign, Math.Abs(v));
        }
}
