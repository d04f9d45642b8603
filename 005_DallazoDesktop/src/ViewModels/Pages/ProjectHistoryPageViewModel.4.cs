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
    /// This rebuilds all five baseline metric cards from the same metric load.
    /// </summary>
    private void BuildBaselineMetricTrends(IReadOnlyList<PersistedSession> chronological)
    {
        var metrics = _comparison.BuildMetricLoad(chronological, _project?.IncludeGpu ?? false);
        // Every card gets the same flag, which is set only when the first metric has at least one
        // point in its series; an empty metric list marks all five cards as lacking data.
        var enough = metrics.Count > 0 && metrics[0].Series.Count >= 1;
        CpuMetricCard = BuildMetricCard(AnomalyMetric.CpuTotalPercent, metrics, enough);
        RamMetricCard = BuildMetricCard(AnomalyMetric.MemoryPercent, metrics, enough);
        NetworkMetricCard = BuildMetricCard(AnomalyMetric.NetTotalBytesPerSec, metrics, enough);
        LaunchMetricCard = BuildMetricCard(AnomalyMetric.ProcessLaunchDuration, metrics, enough);
        GpuMetricCard = BuildMetricCard(AnomalyMetric.GpuPercent, metrics, enough);
    }

        /// <summary>
        /// This produces the "vs usual" trend label for one baseline metric. Every path assigns all
        /// three outputs.
        /// </summary>
        private void ApplyBaselineTrend(AnomalyMetric metric, double? deltaPercent, double? baseline, double? observed,
            out string text, out string icon, out string brushKey)
        {
            if (!_gate.CanSeeRegressionVerdict)
            {
                text = string.Empty;
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            }

            var d = DeltaPresenter.Build(
                metric,
                deltaPercent,
                baseline,
                observed,
                DeltaPresenterOptions.Default.WithDefaultFloors(RegressionWeights.Default));

            // Both a missing baseline and a non-significant change leave the text empty, so the
            // row shows only the neutral dash. This matches the gated state above.
            if (d.Trend is DeltaTrend.NoBaseline or DeltaTrend.NotSignificant
                || d.Mode == DeltaPresentationMode.None)
            {
                text = string.Empty;
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            }

            var worsened = d.Trend == DeltaTrend.Worsened;
            icon = worsened ? "fa-solid fa-arrow-up" : "fa-solid fa-arrow-down";
            // An improvement is always green, whatever its size. Only a worsening is coloured by
            // how large it is.
            if (!worsened)
                brushKey = "SuccessBrush";
            else if (d.PercentDelta is { } mag)
            {
                // Percent thresholds: +10 % stays muted, +22 % is Warning and +35 % is Error. Keep
                // these in step with ApplySmartMetricDelta.
                brushKey = mag >= 30 ? "ErrorBrush"
                    : mag >= 15 ? "WarningBrush"
                    : "TextMutedBrush";
            }
            else
            {
                // With no percent delta (a below-floor or zero baseline), the colour comes from
                // the absolute gap measured against the metric's floor.
                brushKey = AbsoluteSeverityBrush(metric, d.AbsoluteDelta);
            }

            text = string.Format(CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBaseline_TrendVsUsualFmt"),
                d.PrimaryLabel);
        }

        /// <summary>
        /// This resets CPU, RAM, network and GPU to the same neutral dash state that
        /// ApplyBaselineTrend uses. Launch has no trend triple.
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

        // ── Confidence breakdown ──────────────────────────────────────────

        private void BuildConfidenceBreakdown(ProjectHealth h)
        {
            // The rows are cleared before the early return so a previous project's factors never
            // stay on screen.
            ConfidenceFactors.Clear();
            var breakdown = h.ConfidenceBreakdown;
            if (breakdown is null || breakdown.Factors.Count == 0)
            {
                HasConfidenceBreakdown = false;
                ConfidenceOverallLabel = string.Empty;
                IsConfidenceBreakdownExpanded = false;
                return;
            }

            foreach (var factor in breakdown.Factors)
            {
                ConfidenceFactors.Add(new ConfidenceFactorRowViewModel(factor));
            }

            HasConfidenceBreakdown = true;
            // OverallScore is scaled to percent before formatting, so a score of 0.82 is passed as
            // 82.0.
            ConfidenceOverallLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ConfidenceBreakdown_OverallFmt"),
                breakdown.OverallScore * 100.0);
            // The breakdown starts collapsed after every rebuild.
            IsConfidenceBreakdownExpanded = false;
        }

        /// <summary>
        /// Zero and negative values are dropped before taking the median. For example, [0, 4, 2, 0,
        /// 6] gives the median of [4, 2, 6], which is 4. The result is null when the list is empty
        /// or every value is non-positive.
        /// </summary>
        private static double? MedianOrNull(IReadOnlyList<double> values)
        {
            if (values.Count == 0) return null;
            var nonZero = new List<double>(values.Count);
            foreach (var v in values) if (v > 0) nonZero.Add(v);
            if (nonZero.Count == 0) return null;
            return RobustStats.Median(nonZero);
        }

        // ── 30-day long-term trend card ───────────────────────────────────

        private void ApplyLongTermTrend(ProjectLongTermTrend? trend)
        {
            // The rows are cleared first so that every early return below leaves an empty list.
            LongTermTrendRows.Clear();
            // Always derive the spike-trend block from the same
            // ViewModel state so the XAML can bind to it
            // without re-fetching. Produces the localised headline +
            // subline + severity-tinted brush keys; the card itself
            // hides when this is null or the gate disallows it.
            ApplySpikeTrend(trend?.SpikeFrequency);

            // ApplySpikeTrend runs before this gate on purpose. It may set HasSpikeTrend to true,
            // and the gate then forces it back to false. If the call moved below the early return,
            // gated users would keep a spike card left over from an earlier load.
            if (!_gate.CanSeeLongTermTrend)
            {
                HasLongTermTrends = false;
                HasSpikeTrend = false;
                LongTermHeaderLabel = string.Empty;
                return;
            }

            var hasTrends = trend is not null && trend.HasEnoughHistory && trend.Trends.Count > 0;
            // A spike trend alone keeps the card visible. HasLongTermTrends then becomes true even
            // though no metric rows are added.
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
                    LongTermTrendRows.Add(new LongTermTrendRowViewModel(metric, trend.WindowDays));
                }
            }

            LongTermHeaderLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectLongTermTrend_HeaderFmt"),
                trend?.WindowDays ?? 30);
            HasLongTermTrends = true;
        }

        private void ApplySpikeTrend(LongTermSpikeTrend? spike)
        {
            // Only the text is cleared here. The brush and icon keys keep their last values, and
            // HasSpikeTrend = false hides them.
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
                LongTermTrendDirection.Surging => "ProjectLongTermTrend_SpikeHeadline_Surging",
                LongTermTrendDirection.Rising => "ProjectLongTermTrend_SpikeHeadline_Rising",
                LongTermTrendDirection.Improving => "ProjectLongTermTrend_SpikeHeadline_Improving",
                _ => "ProjectLongTermTrend_SpikeHeadline_Rising",
            };
            SpikeTrendHeadline = Dallazo.Desktop.Localization.Loc.Get(headlineKey);
            SpikeTrendSubLine = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectLongTermTrend_SpikeSubFmt"),
                FormatRate(spike.SpikesPerDayStart),
                FormatRate(spike.SpikesPerDayEnd),
                spike.TotalSpikes,
                spike.WindowDays);
            // The rate label always shows the end-of-window rate, not the starting one.
            SpikeTrendRateLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectLongTermTrend_SpikeRateFmt"),
                FormatRate(spike.SpikesPerDayEnd));

            // Directions without their own case use the Rising headline text but muted colours.
            var (bg, border, icon) = spike.Direction switch
            {
                LongTermTrendDirection.Surging => ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-triangle-exclamation"),
                LongTermTrendDirection.Rising => ("WarningBrush", "WarningSoftBrush", "fa-solid fa-bolt"),
                LongTermTrendDirection.Improving => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-arrow-trend-down"),
                _ => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-bolt"),
            };
            SpikeTrendBrushKey = bg;
            SpikeTrendSoftBrushKey = border;
            SpikeTrendIconValue = icon;

            HasSpikeTrend = true;
        }

        /// <summary>
        /// The output uses invariant culture, so the decimal point never depends on the locale. For
        /// example, 0.34 gives "0.3", 0.96 gives "1.0" and 2.6 gives "3".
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
            KnownBranches.Clear();
            foreach (var b in branches)
                KnownBranches.Add(b);
            HasBranchComparison = _gate.CanSeeBranchComparison && KnownBranches.Count >= 2;
            // The baseline is fixed first because the target check compares against it. For
            // example, with branches [main, dev], a stale baseline "old" and a target "main", the
            // baseline becomes main and the target then clashes with it and becomes dev.
            if (!KnownBranches.Contains(SelectedBaselineBranch ?? string.Empty))
                SelectedBaselineBranch = KnownBranches.Count > 0 ? KnownBranches[0] : null;
            if (!KnownBranches.Contains(SelectedTargetBranch ?? string.Empty)
                || string.Equals(SelectedTargetBranch, SelectedBaselineBranch, StringComparison.Ordinal))
            {
                // With a single branch the target becomes null, so RunBranchComparisonAsync
                // returns early. HasBranchComparison is already false in that case.
                SelectedTargetBranch = KnownBranches.Count > 1 ? KnownBranches[1] : null;
            }
        }

        [RelayCommand]
        private async Task RunBranchComparisonAsync()
        {
            if (_project is null || string.IsNullOrEmpty(SelectedBaselineBranch) || string.IsNullOrEmpty(SelectedTargetBranch))
                return;
            try
            {
                // The page-load token is used so that switching pages cancels a comparison still
                // in flight.
                var result = await _branchService.CompareAsync(
                    _project.Id,
                    SelectedBaselineBranch,
                    SelectedTargetBranch,
                    _loadCts?.Token ?? CancellationToken.None);
                ApplyBranchComparison(result);
            }
            catch (OperationCanceledException) { /* expected on page switch */ }
            catch { HasBranchComparisonResult = false; }
        }

        private void ApplyBranchComparison(BranchComparison result)
        {
            // The result flag is set before the sufficiency check so the sample-count line appears
            // even when the data is too thin for a verdict.
            HasBranchComparisonResult = true;
            BranchComparisonSampleLabel = string.Format(
                CultureInfo.CurrentCulture,
                Dallazo.Desktop.Localization.Loc.Get("ProjectBranchComparison_SamplesFmt"),
                result.BaselineSessionCount, result.BaselineBranch,
                result.TargetSessionCount, result.TargetBranch);

            // Only the text labels are reset here. The brush, icon and per-metric delta properties
            // keep their previous values.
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
            BranchComparisonStatusLabel = Dallazo.Desktop.Localization.Loc.Get(StatusLabelKey(health.Status));
            BranchComparisonSummaryLabel = Dallazo.Desktop.Localization.Loc.Get(health.SummaryKey);

            var (statusBrush, statusSoft, statusIcon) = StatusBrushes(health.Status);
            BranchComparisonStatusBrushKey = statusBrush;
            BranchComparisonStatusSoftBrushKey = statusSoft;
            BranchComparisonStatusIconValue = statusIcon;

            // Smart per-metric presentation: percent OR honest
            // absolute-with-floor labels through the shared DeltaPresenter.
            ApplySmartMetricDelta(
                AnomalyMetric.CpuTotalPercent, health.CpuDeltaPercent,
                health.CpuBaselinePercent, health.CpuObservedPercent,
                out var cText, out var cIcon, out var cBrush, out var cDetail);
            BranchCpuDeltaText = cText;
            BranchCpuDeltaIcon = cIcon;
            BranchCpuDeltaBrushKey = cBrush;
            BranchCpuDeltaDetail = cDetail;

            // Memory passes byte values with the MemoryPercent metric. AbsoluteSeverityBrush maps
            // MemoryPercent to the byte floor, so the absolute colouring stays in bytes.
            ApplySmartMetricDelta(
                AnomalyMetric.MemoryPercent, health.MemoryDeltaPercent,
                health.MemoryBaselineBytes is { } mb ? (double?)mb : null,
                health.MemoryObservedBytes is { } mo ? (double?)mo : null,
                out var ramText, out var ramIcon, out var ramBrush, out var ramDetail);
            BranchRamDeltaText = ramText;
            BranchRamDeltaIcon = ramIcon;
            BranchRamDeltaBrushKey = ramBrush;
            BranchRamDeltaDetail = ramDetail;

            ApplySmartMetricDelta(
                AnomalyMetric.NetTotalBytesPerSec, health.NetworkDeltaPercent,
                health.NetworkBaselineBytesPerSec, health.NetworkObservedBytesPerSec,
                out var netText, out var netIcon, out var netBrush, out var netDetail);
            BranchNetworkDeltaText = netText;
            BranchNetworkDeltaIcon = netIcon;
            BranchNetworkDeltaBrushKey = netBrush;
            BranchNetworkDeltaDetail = netDetail;

            // Index 0 is taken as the worst impact. The label appears only when that impact's
            // weighted value is positive.
            if (health.MetricImpacts.Count > 0 && health.MetricImpacts[0].WeightedImpact > 0)
            {
                var worst = health.MetricImpacts[0];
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
        /// Several metrics share one label, and any unlisted metric falls back to the CPU label.
        /// </summary>
        private static string MetricLabelKey(AnomalyMetric metric) => metric switch
        {
            AnomalyMetric.CpuTotalPercent          => "ProjectBaseline_MetricLabel_Cpu",
            AnomalyMetric.MemoryPercent            => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.MemoryWorkingSetBytes      => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.NetTotalBytesPerSec         => "ProjectBaseline_MetricLabel_Network",
            AnomalyMetric.NetDownloadBytesPerSec      => "ProjectBaseline_MetricLabel_Network",
            AnomalyMetric.DiskReadBytesPerSec      => "ProjectBaseline_MetricLabel_Disk",
            AnomalyMetric.DiskWriteBytesPerSec      => "ProjectBaseline_MetricLabel_Disk",
            AnomalyMetric.Spike                    => "ProjectBaseline_MetricLabel_SpikeFreq",
            AnomalyMetric.PagefileBytes               => "ProjectBaseline_MetricLabel_Memory",
            AnomalyMetric.ProcessLaunchDuration          => "ProjectBaseline_MetricLabel_Launch",
            AnomalyMetric.GpuPercent                  => "ProjectBaseline_MetricLabel_Gpu",
            AnomalyMetric.GpuSharedMemoryBytes        => "ProjectBaseline_MetricLabel_Gpu",
            AnomalyMetric.GpuEngineActivePercent      => "ProjectBaseline_MetricLabel_Gpu",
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
            // This uses CPU floors with no baseline or observed value, so only a percent delta can
            // drive the output. The detail text is discarded.
            ApplySmartMetricDelta(AnomalyMetric.CpuTotalPercent, delta, null, null, out text, out icon, out brushKey, out _);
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
            var d = DeltaPresenter.Build(
                metric,
                deltaPercent,
                baseline,
                observed,
                DeltaPresenterOptions.Default.WithDefaultFloors(RegressionWeights.Default));

            // The label and detail are assigned before the muted early return, so a
            // non-significant row still shows its text.
            text = d.PrimaryLabel;
            detail = d.SecondaryLabel ?? string.Empty;

            if (d.Trend == DeltaTrend.NotSignificant
                || d.Mode == DeltaPresentationMode.None)
            {
                icon = "fa-solid fa-minus";
                brushKey = "TextMutedBrush";
                return;
            }

            var worsened = d.Trend == DeltaTrend.Worsened;
            icon = worsened ? "fa-solid fa-arrow-up" : "fa-solid fa-arrow-down";

            // For absolute presentation (below-floor / no %), brush
            // reflects severity via the strict floor; for percent
            // presentation it reflects the magnitude.
            if (d.Trend == DeltaTrend.Improved) { brushKey = "SuccessBrush"; return; }

            if (d.PercentDelta is { } mag)
            {
                brushKey = mag >= 30 ? "ErrorBrush"
                    : mag >= 15 ? "WarningBrush"
                    : "TextMutedBrush";
                return;
            }

            brushKey = AbsoluteSeverityBrush(metric, d.AbsoluteDelta);
        }

        /// <summary>
        /// Colour for an absolute (sub-floor) delta — severity based on
        /// how far the gap goes past the per-metric floor. Warning once
        /// the gap reaches the floor, Error from three times the floor.
        /// </summary>
        private static string AbsoluteSeverityBrush(AnomalyMetric metric, double? absDelta)
        {
            // A null gap is muted. The sign is ignored, so the floor comparison works on size
            // alone.
            if (absDelta is not { } gap) return "TextMutedBrush";
            var magnitude = Math.Abs(gap);
            var floor = metric switch
            {
                AnomalyMetric.CpuTotalPercent          => RegressionWeights.Default.CpuFloorPercent,
                AnomalyMetric.Spike                    => RegressionWeights.Default.CpuFloorPercent,
                AnomalyMetric.MemoryPercent            => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.MemoryWorkingSetBytes      => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.PagefileBytes               => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.NetTotalBytesPerSec         => RegressionWeights.Default.NetworkFloorBytesPerSec,
                AnomalyMetric.NetDownloadBytesPerSec      => RegressionWeights.Default.NetworkFloorBytesPerSec,
                AnomalyMetric.DiskReadBytesPerSec      => RegressionWeights.Default.DiskFloorBytesPerSec,
                AnomalyMetric.DiskWriteBytesPerSec      => RegressionWeights.Default.DiskFloorBytesPerSec,
                AnomalyMetric.GpuPercent                  => RegressionWeights.Default.MemoryFloorBytes,
                AnomalyMetric.GpuSharedMemoryBytes        => RegressionWeights.Default.MemoryFloorBytes,
                _ => 1.0,
            };
            // A non-positive floor would make the ratio meaningless or infinite, so it is muted
            // instead.
            if (floor <= 0) return "TextMutedBrush";
            // For example, with a floor of 5, a gap of 7 gives a ratio of 1.4 (Warning) and a gap
            // of 16 gives 3.2 (Error).
            var ratio = magnitude / floor;
            return ratio >= 3.0 ? "ErrorBrush"
                : ratio >= 1.0 ? "WarningBrush"
                : "TextMutedBrush";
        }

        /// <summary>
        /// Unknown statuses use the Stable text; StatusBrushes also styles them as Stable.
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
        /// Only Watch and Regression have their own banner title. Collecting and Unavailable use
        /// the Stable title.
        /// </summary>
        private static string BannerTitleKey(ProjectHealthStatus status) => status switch
        {
            ProjectHealthStatus.Watch => "ProjectBaseline_BannerTitle_Watch",
            ProjectHealthStatus.Regression => "ProjectBaseline_BannerTitle_Regression",
            _ => "ProjectBaseline_BannerTitle_Stable",
        };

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
                // Score bands: 0.75 and above is Success, 0.60 up to 0.75 is Warning, and anything
                // lower is Error. For example, 0.72 gives Warning.
                var rgb = score switch
                {
                    >= 0.75 => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
                    >= 0.60 => ("WarningBrush", "WarningSoftBrush", "fa-solid fa-triangle-exclamation"),
                    _ => ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-circle-xmark"),
                };
                return rgb;
            }
            // Without a score, Medium uses the accent colour rather than the warning colour used
            // in the score bands.
            return c switch
            {
                ProjectHealthConfidence.High => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-shield-halved"),
                ProjectHealthConfidence.Medium => ("AccentBrush", "AccentSoftBrush", "fa-solid fa-circle-info"),
                _ => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-circle-info"),
            };
        }

        /// <summary>
        /// This uses binary units (1 KB = 1024 B) and shows a dash for zero or negative input. For
        /// example, 1536 gives "1.5 KB/s", while 1048575 gives "1024 KB/s" because it sits just
        /// below the MB threshold.
        /// </summary>
        private static string FormatBytesPerSec(double bps)
        {
            if (bps <= 0) return "—";
            if (bps >= 1024.0 * 1024 * 1024)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} GB/s", bps / (1024.0 * 1024 * 1024));
            if (bps >= 1024.0 * 1024)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} MB/s", bps / (1024.0 * 1024));
            if (bps >= 1024.0)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} KB/s", bps / 1024.0);
            return string.Format(CultureInfo.InvariantCulture, "{0:0} B/s", bps);
        }

        private static string FormatSignedPercent(double? value)
        {
            if (value is null) return "—";
            var v = value.Value;
            // The minus sign is U+2212, not a hyphen, and zero is shown as "+0 %". For example,
            // -12.34 gives "−12.3 %".
            var sign = v >= 0 ? "+" : "−";
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:0.#} %", sign, Math.Abs(v));
        }
}
