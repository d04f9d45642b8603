/*
 * Holds the bindable state behind the session detail page's GPU memory labels, per-metric spike
 * figures, intra-session tabs, anomaly list paging and baseline comparison. The CommunityToolkit
 * source generator turns each [ObservableProperty] field into a public property that raises change
 * notifications when set, so _cpuSpikeCount becomes CpuSpikeCount. This part of the class only
 * declares the fields and their starting values.
 */
using Avalonia.Controls;
using Dallazo.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class SessionDetailPageViewModel : ViewModelBase
{
    /// <summary>
    /// The GPU VRAM and adapter labels start as a dash, so a bound view shows a placeholder until a
    /// value is assigned.
    /// </summary>
    [ObservableProperty]
    private string _peakGpuDedVramLabel = "—";

    [ObservableProperty]
    private string _avgGpuSharedVramLabel = "—";

    [ObservableProperty]
    private string _peakGpuSharedVramLabel = "—";

    [ObservableProperty]
    private string _gpuAdapterLabel = "—";

    // Per-metric spike labels and counts
    [ObservableProperty]
    private string _cpuSpikeIntervalLabel = "";

    /// <summary>
    /// Each spike count starts at zero and its interval label starts as an empty string.
    /// </summary>
    [ObservableProperty]
    private int _cpuSpikeCount = 0;

    [ObservableProperty]
    private string _ramSpikeIntervalLabel = "";

    [ObservableProperty]
    private int _ramSpikeCount = 0;

    [ObservableProperty]
    private string _networkSpikeIntervalLabel = "";

    [ObservableProperty]
    private int _networkSpikeCount = 0;

    [ObservableProperty]
    private string _gpuSpikeIntervalLabel = "";

    [ObservableProperty]
    private int _gpuSpikeCount = 0;

    [ObservableProperty]
    private bool _hasIntraSession = false;

    [ObservableProperty]
    private string _intraSessionHeaderLabel = string.Empty;

    [ObservableProperty]
    private string _intraSessionStartLabel = string.Empty;

    [ObservableProperty]
    private string _intraSessionMidLabel = string.Empty;

    [ObservableProperty]
    private string _intraSessionEndLabel = string.Empty;

    [ObservableProperty]
    private int _selectedIntraTabIndex = 0;

    [ObservableProperty]
    private bool _hasAnomalies = false;

    [ObservableProperty]
    private bool _hasVisibleAnomalies = false;

    [ObservableProperty]
    private string _anomaliesEmptyText = string.Empty;

    /// <summary>
    /// The filter, page and tab selections are zero-based ints, so 0 selects the first entry.
    /// </summary>
    [ObservableProperty]
    private int _selectedAnomalyMetricFilter = 0;

    [ObservableProperty]
    private int _anomaliesPageIndex = 0;

    /// <summary>
    /// The page count starts at 1 and the page index at 0, so the initial state is the first of one
    /// page. This matches both navigation flags starting false.
    /// </summary>
    [ObservableProperty]
    private int _anomaliesPageCount = 1;

    [ObservableProperty]
    private bool _hasMultipleAnomalyPages = false;

    [ObservableProperty]
    private string _anomaliesPageLabel = string.Empty;

    [ObservableProperty]
    private bool _canGoPreviousAnomalyPage = false;

    [ObservableProperty]
    private bool _canGoNextAnomalyPage = false;

    // Baseline comparison
    [ObservableProperty]
    private bool _hasComparison = false;

    [ObservableProperty]
    private string _comparisonStatusLabel = string.Empty;

    [ObservableProperty]
    private string _comparisonStatusSummary = string.Empty;

    /// <summary>
    /// Status brushes are held as string keys rather than brush objects, and they start empty.
    /// </summary>
    [ObservableProperty]
    private string _comparisonStatusBrushKey = string.Empty;

    [ObservableProperty]
    private string _comparisonStatusSoftBrushKey = string.Empty;
}
