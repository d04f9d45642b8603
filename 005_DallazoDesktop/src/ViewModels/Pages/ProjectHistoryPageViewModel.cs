using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Services;
using Dallazo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// ViewModel for the Project History page.
/// Loads all historical data for a single project purely from the local database.
/// Supports: session history, baseline, spike health, launch history stats,
/// and trend-over-time visualization per project.
/// </summary>
public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Injected dependencies are readonly and can only be assigned during construction.
    /// </summary>
    private readonly ISessionStore _sessionStore;
    private readonly IAnomalyStore _anomalyStore;
    private readonly IProjectBaselineService _baselineService;
    private readonly IProjectTrendService _trendService;
    private readonly IProjectLongTermTrendService _longTermService;
    private readonly IProjectBranchComparisonService _branchService;
    private readonly ISessionComparisonService _comparison;
    private readonly SessionManager _sessions;
    private readonly INavigationService _navigation;
    private readonly IServiceProviderAccessor _services;
    private readonly UiThreadDispatcher _ui;
    private readonly IFeatureGate _gate;
    private readonly SettingsService _settings;

    /// <summary>
    /// Not readonly, unlike the services, so the page can be pointed at another project after
    /// construction.
    /// </summary>
    private Project _project;
    /// <summary>
    /// Two separate sources, so either kind of load can be cancelled without touching the other.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _exitedReloadCts;

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property that raises
    /// PropertyChanged when set, e.g. _isSparse becomes IsSparse. This is why the class must stay
    /// partial, and writing the field directly skips the notification.
    /// </summary>
    [ObservableProperty] private bool _isWebServerProject;
    [ObservableProperty] private bool _isSparse;
    [ObservableProperty] private bool _hasTrend;
    [ObservableProperty] private bool _hasActiveSession;
    [ObservableProperty] private bool _hasBaseline;

    /// <summary>0 = Overview, 1 = Comparison. Drives TabControl + command glow underline.</summary>
    [ObservableProperty] private int _selectedBaselineTabIndex;
    [ObservableProperty] private bool _hasLaunchStats;
    [ObservableProperty] private bool _hasLaunchTrend;

    /// <summary>0 = Historical trend, 1 = Project session spikes.</summary>
    [ObservableProperty] private int _selectedChartTabIndex;
    [ObservableProperty] private int _selectedTrendBucketIndex; // 0=Hour, 1=Day
    /// <summary>
    /// These are plain fields, so replacing either trend raises no change notification.
    /// SelectedTrendBucketIndex picks which one applies: 0 for hourly, 1 for daily.
    /// </summary>
    private ProjectTrend _trendHourly;
    private ProjectTrend _trendDaily;
    [ObservableProperty] private bool _hasLongTermTrends;
    [ObservableProperty] private bool _hasSpikeTrend;
    [ObservableProperty] private bool _hasBranchComparison;

    /// <summary>Branch chosen as baseline (defaults to project.Branch).</summary>
    [ObservableProperty] private string? _selectedBaselineBranch;

    /// <summary>Branch under test (defaults to project.Branch).</summary>
    [ObservableProperty] private string? _selectedTargetBranch;
    [ObservableProperty] private bool _hasBranchComparisonResult;
    [ObservableProperty] private bool _isBranchComparisonInsufficient;

    /// <summary>True when baseline has launch data — enables compact 4-card comparison layout.</summary>
    [ObservableProperty] private bool _baselineHasLaunch;

    /// <summary>False when no spikes have ever been recorded — shows friendly empty state.</summary>
    [ObservableProperty] private bool _hasProjectSpikes;

    // Comparison metric cards — rebuilt on each load
    [ObservableProperty] private ComparisonMetricCardViewModel? _cpuMetricCard;
    [ObservableProperty] private ComparisonMetricCardViewModel? _ramMetricCard;
    [ObservableProperty] private ComparisonMetricCardViewModel? _networkMetricCard;
    [ObservableProperty] private ComparisonMetricCardViewModel? _launchMetricCard;
    [ObservableProperty] private ComparisonMetricCardViewModel? _gpuMetricCard;
    [ObservableProperty] private bool _hasHealth;
    [ObservableProperty] private bool _isCollectingBaseline;
    [ObservableProperty] private bool _isUnavailableBaseline;

    /// <summary>True when a baseline exists but the project has no prior sessions — first run, not insufficient data.</summary>
    [ObservableProperty] private bool _isBaselineFirstRun;

    /// <summary>True when overall confidence is 1★ — shows info banner below the selector.</summary>
    [ObservableProperty] private bool _isLowConfidence;

    /// <summary>True when a breakdown is available and the "⚡ How confident is this?" button should show.</summary>
    [ObservableProperty] private bool _hasConfidenceBreakdown;

    /// <summary>Toggles the three-row confidence detail panel between "⚡ How confident is this?" and "▲ Hide details".</summary>
    [ObservableProperty] private bool _isConfidenceBreakdownExpanded;

    /// <summary>True when the active session has triggered a regression alert banner.</summary>
    [ObservableProperty] private bool _isRegressionBannerVisible;

    // ── Per-stat baseline reference values ────────────────────────────────
    // Captured every confidence recalculation cycle, independent of metric availability.
    // Allows the regression banner to still name the stat when the active session has
    // no data for that stat (e.g. RAM set as trigger but this run is CPU-valley only).

    [ObservableProperty] private double? _cpuBaselineReference;
    /// <summary>
    /// Units follow the name suffix: megabytes for RAM, network and GPU VRAM, while the CPU
    /// reference has no unit in its name. Null means there is no reference for that stat.
    /// </summary>
    [ObservableProperty] private double? _ramBaselineReferenceMb;
    [ObservableProperty] private double? _networkBaselineReferenceMb;
    [ObservableProperty] private double? _gpuVramBaselineReferenceMb;

    // ── Session history filter + pagination ───────────────────────────────

    private const int SessionPageSize = 10;

    /// <summary>0 = All, 1 = Last 7d, 2 = Last 30d.</summary>
    [ObservableProperty] private int _selectedSessionFilterIndex;

    /// <summary>Zero-based page number. Reset to 0 whenever the filter changes.</summary>
    [ObservableProperty] private int _currentSessionPage;

    /// <summary>
    /// These flags are stored, not computed from CurrentSessionPage, so they must be updated
    /// together whenever the page or the filtered session count changes. With 10 sessions per page,
    /// 23 matching sessions span pages 0 to 2, and page 2 holds the last 3.
    /// </summary>
    [ObservableProperty] private bool _hasMultipleSessionPages;
    [ObservableProperty] private bool _canGoPreviousSessionPage;
    [ObservableProperty] private bool _canGoNextSessionPage;

    // ── Session detail panel ──────────────────────────────────────────────

    [ObservableProperty] private SessionHistoryRowViewModel? _selectedSession;

    // ── Change handlers: the derived flags read these fields, so they are raised here ──

    partial void OnSelectedBaselineTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsBaselineTabSelected));
        OnPropertyChanged(nameof(IsHealthTabSelected));
        OnPropertyChanged(nameof(IsLaunchTabSelected));
        OnPropertyChanged(nameof(IsHealthRealContentVisible));
        OnPropertyChanged(nameof(IsHealthLockedVisible));
        OnPropertyChanged(nameof(IsLaunchRealContentVisible));
        OnPropertyChanged(nameof(IsLaunchLockedVisible));
    }

    partial void OnSelectedChartTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsCpuChartSelected));
        OnPropertyChanged(nameof(IsRamChartSelected));
        OnPropertyChanged(nameof(IsNetworkChartSelected));
        OnPropertyChanged(nameof(IsGpuChartSelected));
    }

    /// <summary>
    /// The generated setter raises this only when the index actually changes, so assigning the same
    /// value does not re-render the bucket.
    /// </summary>
    partial void OnSelectedTrendBucketIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsSessionBucketSelected));
        OnPropertyChanged(nameof(IsHourlyBucketSelected));
        OnPropertyChanged(nameof(IsDailyBucketSelected));
        ApplyTrendBucket();
    }

    partial void OnSelectedSessionFilterIndexChanged(int value)
    {
        CurrentSessionPage = 0;
        ApplySessionFilter();
    }

    partial void OnSelectedSessionChanged(SessionHistoryRowViewModel? value) => OnPropertyChanged(nameof(HasSelectedSession));
    partial void OnSelectedBaselineBranchChanged(string? value) => OnPropertyChanged(nameof(CanRunBranchComparison));
    partial void OnSelectedTargetBranchChanged(string? value) => OnPropertyChanged(nameof(CanRunBranchComparison));
    partial void OnIsLaunchChartVisibleChanged(bool value) => OnPropertyChanged(nameof(LaunchChartChevron));
    partial void OnHasHealthChanged(bool value) => OnPropertyChanged(nameof(IsHealthGridVisible));
    partial void OnIsCollectingBaselineChanged(bool value) => OnPropertyChanged(nameof(IsHealthGridVisible));
    partial void OnIsUnavailableBaselineChanged(bool value) => OnPropertyChanged(nameof(IsHealthGridVisible));
    partial void OnHasTrendChanged(bool value) => OnPropertyChanged(nameof(ShowTrendArea));
    partial void OnIsSparseChanged(bool value) => OnPropertyChanged(nameof(ShowTrendArea));
    partial void OnCpuMetricCardChanged(ComparisonMetricCardViewModel? value) => OnPropertyChanged(nameof(ShowCpuBaselineTrend));
    partial void OnRamMetricCardChanged(ComparisonMetricCardViewModel? value) => OnPropertyChanged(nameof(ShowRamBaselineTrend));
    partial void OnNetworkMetricCardChanged(ComparisonMetricCardViewModel? value) => OnPropertyChanged(nameof(ShowNetworkBaselineTrend));
    partial void OnLaunchMetricCardChanged(ComparisonMetricCardViewModel? value) => OnPropertyChanged(nameof(ShowLaunchBaselineTrend));
    partial void OnGpuMetricCardChanged(ComparisonMetricCardViewModel? value) => OnPropertyChanged(nameof(ShowGpuBaselineTrend));
}
