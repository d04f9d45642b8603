using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Each field generates a public notifying property, such as BaselineGpuVramLabel; set the
    /// generated property, since writing the field directly raises no change notification.
    /// </summary>
    [ObservableProperty]
    private string _baselineGpuVramLabel;
    [ObservableProperty]
    private bool _hasProjectSpikes;

    // --- Comparison layout models --------------------------------------------------

    [ObservableProperty]
    private ComparisonMetricCardViewModel? _cpuMetricCard;

    /// <summary>
    /// Each card stays null until assigned, so bindings to it must handle a null source.
    /// </summary>
    [ObservableProperty]
    private ComparisonMetricCardViewModel? _ramMetricCard;

    [ObservableProperty]
    private ComparisonMetricCardViewModel? _networkMetricCard;

    [ObservableProperty]
    private ComparisonMetricCardViewModel? _launchMetricCard;

    [ObservableProperty]
    private ComparisonMetricCardViewModel? _gpuMetricCard;

    /// <summary>
    /// Each metric's trend is split across text, icon and brush key; update all three together.
    /// </summary>
    [ObservableProperty]
    private string _baselineCpuTrendText;

    [ObservableProperty]
    private string _baselineCpuTrendIcon;

    /// <summary>
    /// Holds a resource key as a string, not a brush object.
    /// </summary>
    [ObservableProperty]
    private string _baselineCpuTrendBrushKey;

    [ObservableProperty]
    private string _baselineRamTrendText;

    [ObservableProperty]
    private string _baselineRamTrendIcon;

    [ObservableProperty]
    private string _baselineRamTrendBrushKey;

    [ObservableProperty]
    private string _baselineNetworkTrendText;

    [ObservableProperty]
    private string _baselineNetworkTrendIcon;

    [ObservableProperty]
    private string _baselineNetworkTrendBrushKey;

    [ObservableProperty]
    private string _baselineLaunchTrendText;

    [ObservableProperty]
    private string _baselineLaunchTrendIcon;

    [ObservableProperty]
    private string _baselineLaunchTrendBrushKey;

    [ObservableProperty]
    private string _baselineGpuTrendText;

    [ObservableProperty]
    private string _baselineGpuTrendIcon;

    [ObservableProperty]
    private string _baselineGpuTrendBrushKey;

    [ObservableProperty]
    private bool _hasHealth = false;

    // --- Collapsible Baseline Health controls ----------------------------------------

    [ObservableProperty]
    private bool _isCollectingBaseline;

    /// <summary>
    /// The baseline states are separate flags; setting one never clears the others.
    /// </summary>
    [ObservableProperty]
    private bool _isUnavailableBaseline;

    [ObservableProperty]
    private bool _isBaselineFirstRun;

    [ObservableProperty]
    private string _baselineFirstRunSummary;

    [ObservableProperty]
    private string _healthStatusLabel;

    [ObservableProperty]
    private string _healthSummaryLabel;

    [ObservableProperty]
    private string _healthStatusBrushKey;

    [ObservableProperty]
    private string _healthStatusSoftBrushKey;

    [ObservableProperty]
    private string _healthStatusIconValue;
}
