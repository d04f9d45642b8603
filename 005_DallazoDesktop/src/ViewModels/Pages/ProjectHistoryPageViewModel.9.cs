namespace Dallazo.Desktop.ViewModels.Pages;

using Dallazo.Core.Application.Abstractions;
using Dallazo.Core.Domain.Enums;
using Dallazo.Core.Domain.Projects;
using Dallazo.Pro.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Empty by default, so the heading shows no impact text until a health result has been
    /// applied.
    /// </summary>
    [ObservableProperty]
    private string _healthWorstImpactLabel = "";

    /// <summary>
    /// Empty by default, like the worst-impact label. The confidence pill's brush and icon below
    /// start neutral ("TextSecondaryBrush", "HelpCircle"), so an unscored step reads as unknown
    /// rather than as any tier.
    /// </summary>
    [ObservableProperty]
    private string _healthConfidenceLabel = "";

    /// <summary>
    /// Tier-coloured brush key for the F3 heading confidence pill. One of
    /// "BrandBlueBrush", "PositiveBrush", or "TextSecondaryBrush" — matched
    /// to <see cref="HealthConfidenceTier"/> in
    /// <see cref="ProjectMetricHealthPresentation.ApplyReplayHealth"/>.
    /// </summary>
    [ObservableProperty]
    private string _healthConfidenceBrushKey = "TextSecondaryBrush";

    /// <summary>
    /// Soft-background companion to <see cref="HealthConfidenceBrushKey"/>
    /// (e.g. "PositiveSoftBrush") used for the pill's translucent fill. Kept
    /// parallel to the strong brush key so the heading chip area visually
    /// reuses the metric trust pill container rather than re-inventing one.
    /// </summary>
    [ObservableProperty]
    private string _healthConfidenceSoftBrushKey = "TextTertiaryBrush";

    /// <summary>
    /// Lucide glyph for the F3 heading confidence pill. We deliberately
    /// avoid text emoji on this pill because NotoColor emoji (used by
    /// Material rendering paths) silently override the chip's
    /// Foreground when Avalonia's TextBlock falls through to the COLR
    /// font fallback. A monochrome Lucide glyph picks up the tier brush
    /// cleanly.
    /// </summary>
    [ObservableProperty]
    private string _healthConfidenceIconValue = "HelpCircle";

    /// <summary>
    /// Empty by default, so no sample count is shown before health data arrives.
    /// </summary>
    [ObservableProperty]
    private string _healthSampleSizeLabel = "";

    [ObservableProperty]
    private bool _isLowConfidence;

    /// <summary>
    /// True when the active scorer produced a four-bucket confidence
    /// breakdown. Drives whether the disclosure chevron + per-bucket list
    /// appear under the F3 heading pill.
    /// </summary>
    [ObservableProperty]
    private bool _hasConfidenceBreakdown;

    /// <summary>
    /// Mirrors the right drawer's <see cref="NodeDetailsViewModel.IsScoreBreakdownExpanded"/>.
    /// Sticky for the duration of the drawer-open session — collapsing once
    /// keeps the F3 heading compact even when the user steps between nodes.
    /// </summary>
    [ObservableProperty]
    private bool _isConfidenceBreakdownExpanded;

    /// <summary>
    /// Header line that complements the per-bucket entries: "Confidence
    /// 87% — Strong" matches the right drawer's overall confidence row.
    /// </summary>
    [ObservableProperty]
    private string _confidenceOverallLabel = "";

    /// <summary>
    /// Step-to-step delta pill text for the F3 head CPU metric — e.g. "↓ 38%".
    /// Empty when no previous-step comparison is available.
    /// </summary>
    [ObservableProperty]
    private string _healthCpuDeltaText = "";

    /// <summary>
    /// Lucide glyph for the CPU step-to-step direction pill. One of "TrendingUp"
    /// (metric up wrt prev step), "TrendingDown" (metric down wrt prev step),
    /// or "Minus" (unchanged). Kept as Lucide rather than a text glyph for the
    /// same reason as <see cref="HealthConfidenceIconValue"/>: keeps the icon
    /// neutral, colourable via the chip foreground brush, and out of the way
    /// of Noto Emoji fallback rendering.
    /// </summary>
    [ObservableProperty]
    private string _healthCpuDeltaIcon = "Minus";

    /// <summary>
    /// Foreground brush key for the CPU step-over-step delta pill, derived
    /// from <see cref="PriceProjectionViewModel.MetricDeltaTone"/>:
    /// "PositiveBrush" (resource went down by a lot),
    /// "DangerBrush" (resource went up by a lot),
    /// "TextSecondaryBrush" (within the ~5% band).
    /// </summary>
    [ObservableProperty]
    private string _healthCpuDeltaBrushKey = "TextSecondaryBrush";

    /// <summary>
    /// Tooltip text explaining the CPU step-over-step pill — e.g.
    /// "CPU at step #N: 50% of 16 cores · Previous step (#N-1): 88 of 96 CPU
    /// · Change: 38% CPU lower". Carries the original absolute value so the
    /// reader doesn't have to compute it from the percent alone, and uses
    /// human-distinguishable "step #" labels (the raw 0-based recorder
    /// StepSequence could otherwise read as "previous step 0").
    /// </summary>
    [ObservableProperty]
    private string _healthCpuDeltaDetail = "";

    /// <summary>
    /// The RAM pill's four fields mirror the CPU ones field for field. Empty text means no
    /// previous-step comparison is available.
    /// </summary>
    [ObservableProperty]
    private string _healthRamDeltaText = "";

    /// <summary>
    /// "Minus" with the secondary brush is the neutral start, so a step without a comparison
    /// renders flat rather than as a rise or a fall.
    /// </summary>
    [ObservableProperty]
    private string _healthRamDeltaIcon = "Minus";

    [ObservableProperty]
    private string _healthRamDeltaBrushKey = "TextSecondaryBrush";

    [ObservableProperty]
    private string _healthRamDeltaDetail = "";

    /// <summary>
    /// The network, spike and disk pills repeat the same text, icon, brush key and detail layout as
    /// CPU. Keep each metric's four fields in step when one of them changes.
    /// </summary>
    [ObservableProperty]
    private string _healthNetworkDeltaText = "";

    [ObservableProperty]
    private string _healthNetworkDeltaIcon = "Minus";

    [ObservableProperty]
    private string _healthNetworkDeltaBrushKey = "TextSecondaryBrush";

    [ObservableProperty]
    private string _healthNetworkDeltaDetail = "";

    [ObservableProperty]
    private string _healthSpikeDeltaText = "";

    [ObservableProperty]
    private string _healthSpikeDeltaIcon = "Minus";

    [ObservableProperty]
    private string _healthSpikeDeltaBrushKey = "TextSecondaryBrush";

    [ObservableProperty]
    private string _healthSpikeDeltaDetail = "";

    [ObservableProperty]
    private string _healthDiskDeltaText = "";

    [ObservableProperty]
    private string _healthDiskDeltaIcon = "Minus";

    [ObservableProperty]
    private string _healthDiskDeltaBrushKey = "TextSecondaryBrush";

    [ObservableProperty]
    private string _healthDiskDeltaDetail = "";

    /// <summary>
    /// GPU step-to-step delta text. It stays empty until a previous-step comparison is available,
    /// matching the other metrics.
    /// </summary>
    [ObservableProperty]
    private string _healthGpuDeltaText = "";
}
