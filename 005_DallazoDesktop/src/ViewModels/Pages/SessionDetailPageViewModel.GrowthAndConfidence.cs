/*
 * View-model state and change hooks for a session detail page. The page shows growth, warm-up and
 * anomaly banners, a comparison-confidence banner, a per-metric confidence breakdown and a
 * selection summary. Banner fields hold resource key names and icon strings as plain text, so the
 * view resolves styling from them. Partial change hooks re-raise notifications for dependent
 * read-only properties, so bindings on computed flags refresh whenever their inputs change.
 * Commands send the user to the license page or move the anomaly page index.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class SessionDetailPageViewModel : ViewModelBase
{
    /// <summary>
    /// These fields hold brush resource keys rather than brushes, and they start on the success
    /// keys until code sets them otherwise.
    /// </summary>
    [ObservableProperty]
    private string memoryGrowthBrushKey = "SemSuccessBrush";

    [ObservableProperty]
    private string memoryGrowthSoftBrushKey = "SemSuccessSoftBrush";

    [ObservableProperty]
    private string memoryGrowthIconValue = "fa-solid fa-chart-line";

    [ObservableProperty]
    private bool hasWarmUpAlert;

    [ObservableProperty]
    private string warmUpStatusLabel = string.Empty;

    [ObservableProperty]
    private string anomalyBannerSummary = string.Empty;

    // ---- Comparison-confidence banner ---------------------------

    [ObservableProperty]
    private string comparisonConfidenceLabel = string.Empty;

    [ObservableProperty]
    private string comparisonConfidenceBrushKey = "SemSuccessBrush";

    [ObservableProperty]
    private string comparisonConfidenceSoftBrushKey = "SemSuccessSoftBrush";

    [ObservableProperty]
    private string comparisonConfidenceIconValue = "fa-solid fa-shield-halved";

    [ObservableProperty]
    private string comparisonSampleSizeLabel = string.Empty;

    /// <summary>
    /// This flag is observable on its own, so the view can switch styling without parsing the
    /// confidence label.
    /// </summary>
    [ObservableProperty]
    private bool isComparisonLowConfidence;

    // Friendly compare-run-duration enough-data banner.
    [ObservableProperty]
    private string comparisonDurationHint = string.Empty;

    /// <summary>
    /// This is a separate flag, so visibility does not depend on testing the hint text for
    /// emptiness.
    /// </summary>
    [ObservableProperty]
    private bool hasComparisonDurationHint;

    // ---- Per-metric confidence breakdown ------------------------

    [ObservableProperty]
    private bool hasConfidenceBreakdown;

    /// <summary>
    /// This only tracks whether the breakdown is open, and it starts collapsed.
    /// </summary>
    [ObservableProperty]
    private bool isConfidenceBreakdownExpanded;

    [ObservableProperty]
    private string confidenceOverallLabel = string.Empty;

    // ---- Lightweight selection summary ----

    [ObservableProperty]
    private bool hasSelectionSummary;

    [ObservableProperty]
    private string selectionHeadline = string.Empty;

    [ObservableProperty]
    private string selectionExclusionDetail = string.Empty;

    /// <summary>
    /// HasAnomalyBanner is recomputed by readers, so both of its inputs must raise its change
    /// notification, or the banner would stay stale.
    /// </summary>
    partial void OnHasMemoryGrowthChanged(bool value) => OnPropertyChanged(nameof(HasAnomalyBanner));

    partial void OnHasWarmUpAlertChanged(bool value) => OnPropertyChanged(nameof(HasAnomalyBanner));

    partial void OnGpuAdapterLabelChanged(string value) => OnPropertyChanged(nameof(HasGpuAdapter));

    /// <summary>
    /// Raising all five tab flags on each change clears the old selection and sets the new one in a
    /// single pass.
    /// </summary>
    partial void OnSelectedIntraTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsIntraCpuSelected));
        OnPropertyChanged(nameof(IsIntraRamSelected));
        OnPropertyChanged(nameof(IsIntraNetSelected));
        OnPropertyChanged(nameof(IsIntraCoresSelected));
        OnPropertyChanged(nameof(IsIntraGpuSelected));
    }

    /// <summary>
    /// Appends "label formatted" only when there is a real value: for example, "CPU" and "42%" give
    /// "CPU 42%", while an empty or "—" value adds nothing.
    /// </summary>
    private static void AppendPart(string label, string formatted, ref PartsAccumulator accumulator)
    {
        if (!string.IsNullOrEmpty(formatted) && formatted != "—")
        {
            accumulator.parts.Add($"{label} {formatted}");
        }
    }

    /// <summary>
    /// The parts list must be assigned before AppendPart is called, because AppendPart adds to it
    /// without a null check.
    /// </summary>
    private struct PartsAccumulator { public System.Collections.Generic.List<string> parts; }

    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsSessionAvgTabSelected));
        OnPropertyChanged(nameof(IsCurrentTabSelected));
        OnPropertyChanged(nameof(IsComparedTabSelected));
        OnPropertyChanged(nameof(IsCurrentTabContentVisible));
        OnPropertyChanged(nameof(IsComparedRealContentVisible));
        OnPropertyChanged(nameof(IsComparedLockedVisible));
    }

    /// <summary>
    /// The page index is reset before the refresh, so a new filter always shows its first page of
    /// results.
    /// </summary>
    partial void OnSelectedAnomalyMetricFilterChanged(int value)
    {
        AnomaliesPageIndex = 0;
        UpdateVisibleAnomalyPage();
    }

    /// <summary>
    /// These four flags each re-raise IsComparisonGridVisible, so the grid re-evaluates when any
    /// one of them flips.
    /// </summary>
    partial void OnHasComparisonChanged(bool value)
    {
        OnPropertyChanged(nameof(IsComparisonGridVisible));
    }

    partial void OnIsComparisonCollectingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsComparisonGridVisible));
    }

    partial void OnIsComparisonUnavailableChanged(bool value)
    {
        OnPropertyChanged(nameof(IsComparisonGridVisible));
    }

    partial void OnIsComparisonFirstRunChanged(bool value)
    {
        OnPropertyChanged(nameof(IsComparisonGridVisible));
    }

    partial void OnSelectedComparisonOverlayTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsComparisonOverlayCpuSelected));
        OnPropertyChanged(nameof(IsComparisonOverlayRamSelected));
        OnPropertyChanged(nameof(IsComparisonOverlayNetSelected));
        OnPropertyChanged(nameof(IsComparisonOverlayCoresSelected));
        OnPropertyChanged(nameof(IsComparisonOverlayGpuSelected));
    }

    /// <summary>
    /// Goes to the license page through the shared navigation service.
    /// </summary>
    [RelayCommand]
    private void Upgrade() => _navigation.NavigateTo<LicensePageViewModel>();

    // ---- Anomalies sub-tab page nav commands ---------------------------

    [RelayCommand] private void GoPreviousAnomalyPage() => UpdateVisibleAnomalyPage(AnomaliesPageIndex - 1);
    /// <summary>
    /// Neither command checks bounds itself; each passes the target index to
    /// UpdateVisibleAnomalyPage.
    /// </summary>
    [RelayCommand] private void GoNextAnomalyPage()     => UpdateVisibleAnomalyPage(AnomaliesPageIndex + 1);
}
