/*
 * View-model state for a project's history page: the constructor stores its services and
 * subscribes to settings, feature-gate, session and language events, and the rest declares the
 * bound labels, chart series and gate-derived visibility flags. Settings and gate changes are
 * posted to the UI dispatcher, where they re-announce computed properties and start a reload with
 * the current load token. A session exit for the shown project clears HasActiveSession and starts
 * a debounced, cancellable reload, while a session start only sets the flag. The text fields start
 * at "—" or empty, with muted brush keys, until a reload fills them.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Localization;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Desktop.Services;
using Dallazo.Core.Settings;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Shows runtime metrics for a project: a summary tile and a chart of recent sessions.
/// Backed by the latest stored session; tiles show "—" until at least one session has been saved.
/// </summary>
public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Stores every dependency before attaching any handler, because the handlers read these fields
    /// and can run as soon as they are attached. The handlers on settings, gate and session events
    /// all reach ReloadAsync, and the language handler calls RefreshLocalization directly.
    /// </summary>
    public ProjectHistoryPageViewModel(
        ISessionStore sessionStore,
        IAnomalyStore anomalyStore,
        IProjectBaselineService baselineService,
        IProjectTrendService trendService,
        IProjectLongTermTrendService longTermService,
        IProjectBranchComparisonService branchService,
        ISessionComparisonService comparison,
        SessionManager sessions,
        INavigationService navigation,
        IServiceProviderAccessor services,
        UiThreadDispatcher ui,
        IFeatureGate gate,
        SettingsService settings)
    {
        _sessionStore = sessionStore;
        _anomalyStore = anomalyStore;
        _baselineService = baselineService;
        _trendService = trendService;
        _longTermService = longTermService;
        _branchService = branchService;
        _comparison = comparison;
        _sessions = sessions;
        _navigation = navigation;
        _services = services;
        _ui = ui;
        _gate = gate;
        _settings = settings;

        // A settings change re-announces only the three GPU-related properties and then reloads.
        // Posting through _ui runs the notifications and the reload on the dispatcher, whatever
        // thread raised Changed.
        _settings.Changed += (_, __) =>
        {
            _ui.Post(() =>
            {
                OnPropertyChanged(nameof(HasGpu));
                OnPropertyChanged(nameof(ShowGpuVramCard));
                OnPropertyChanged(nameof(ShowGpuUsageCard));

                // Reuses the token of the load in progress when there is one, so cancelling that
                // load also cancels this reload. With no _loadCts the reload runs uncancellable.
                // The returned task is not awaited, so the posted callback returns before the
                // reload ends.
                ReloadAsync(_loadCts?.Token ?? CancellationToken.None);
            });
        };

        // Every property here is computed from _gate or reads it indirectly, and computed
        // properties raise no notification of their own. So each one is raised by name, and the
        // data is reloaded because what is visible depends on the gate.
        _gate.Changed += (_, __) =>
        {
            _ui.Post(() =>
            {
                OnPropertyChanged(nameof(CanSeeRegressionVerdict));
                OnPropertyChanged(nameof(CanSeeTrendCharts));
                OnPropertyChanged(nameof(CanSeeLongTermTrend));
                OnPropertyChanged(nameof(CanSeeBranchComparison));
                OnPropertyChanged(nameof(CanSeeDetailedSessionStats));
                OnPropertyChanged(nameof(IsBaselineBannerVisible));
                OnPropertyChanged(nameof(IsSessionCapBannerVisible));
                OnPropertyChanged(nameof(IsHealthRealContentVisible));
                OnPropertyChanged(nameof(IsHealthLockedVisible));
                OnPropertyChanged(nameof(IsLaunchRealContentVisible));
                OnPropertyChanged(nameof(IsLaunchLockedVisible));
                OnPropertyChanged(nameof(HasGpu));
                OnPropertyChanged(nameof(ShowGpuVramCard));
                OnPropertyChanged(nameof(ShowGpuUsageCard));
                OnPropertyChanged(nameof(ShowCpuBaselineTrend));
                OnPropertyChanged(nameof(ShowRamBaselineTrend));
                OnPropertyChanged(nameof(ShowNetworkBaselineTrend));
                OnPropertyChanged(nameof(ShowLaunchBaselineTrend));
                OnPropertyChanged(nameof(ShowGpuBaselineTrend));
                ReloadAsync(_loadCts?.Token ?? CancellationToken.None);
            });
        };

        // _project is copied into a local so that the null check and the project match use one
        // value even if _project changes meanwhile. Both checks run on the thread that raised the
        // event, before anything is posted.
        _sessions.SessionExited += (_, session) =>
        {
            var current = _project;
            if (current is null) return;
            if (!IsSessionForProject(session, current)) return;
            _ui.Post(async () =>
            {
                HasActiveSession = false;
                // Debounce. Any reload still pending from an earlier exit is cancelled before a
                // new source replaces it. If two exits arrive close together, the first delay is
                // cancelled, and only one reload runs, SessionExitedReloadDebounce after the
                // second exit.
                _exitedReloadCts?.Cancel();
                var cts = new CancellationTokenSource();
                _exitedReloadCts = cts;
                try
                {
                    await Task.Delay(SessionExitedReloadDebounce, cts.Token);
                    // The same token also covers the reload, so a later exit cancels a reload
                    // already running as well as one still waiting.
                    await ReloadAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                }
            });
        };

        // A start for the shown project only sets HasActiveSession on the dispatcher. No reload
        // runs, since nothing new has been stored yet.
        _sessions.SessionStarted += (_, session) =>
        {
            var current = _project;
            if (current is null) return;
            if (!IsSessionForProject(session, current)) return;
            _ui.Post(() => HasActiveSession = true);
        };

        // Unlike the other handlers, this one calls RefreshLocalization on the raising thread
        // without posting through _ui.
        LocalizationManager.LanguageChanged += (_, __) => RefreshLocalization();
    }

    /// <summary>
    /// Pass-throughs to the feature gate. They raise no change notifications themselves; the gate
    /// handler in the constructor raises them by name.
    /// </summary>
    public bool CanSeeRegressionVerdict => _gate.CanSeeRegressionVerdict;
    public bool CanSeeTrendCharts => _gate.CanSeeTrendCharts;
    public bool CanSeeLongTermTrend => _gate.CanSeeLongTermTrend;
    public bool CanSeeBranchComparison => _gate.CanSeeBranchComparison;
    public bool CanSeeDetailedSessionStats => _gate.CanSeeDetailedSessionStats;
    
    /// <summary>
    /// The baseline banner is shown exactly when the regression verdict is locked, so the banner
    /// and the verdict never show together.
    /// </summary>
    public bool IsBaselineBannerVisible => !_gate.CanSeeRegressionVerdict;
    /// <summary>
    /// Needs both a configured display cap and at least one loaded row. With a cap of 10 and no
    /// rows the banner stays hidden. With no cap it is hidden whatever the row count.
    /// </summary>
    public bool IsSessionCapBannerVisible => _gate.UiSessionDisplayCap.HasValue && _allSessionRows.Count > 0;

    /// <summary>
    /// The toolkit generates an UpgradeCommand property from this method, and invoking it navigates
    /// to the license page.
    /// </summary>
    [RelayCommand]
    private void Upgrade() => _navigation.NavigateTo<LicensePageViewModel>();

    # region Baseline & Health Tabs

    /// <summary>
    /// The trend area is shown when there is a trend or when IsSparse holds, so the sparse case
    /// still gets its space.
    /// </summary>
    public bool ShowTrendArea => HasTrend || IsSparse;

    /// <summary>
    /// The toolkit generates a public property for each [ObservableProperty] field (ProjectName
    /// from _projectName) that raises PropertyChanged when the value changes. IsEmpty starts true,
    /// so the page begins in its empty state until data is loaded.
    /// </summary>
    [ObservableProperty] private string _projectName = string.Empty;
    [ObservableProperty] private string _stackBadge = string.Empty;
    [ObservableProperty] private string _monitoredSinceLabel = string.Empty;
    [ObservableProperty] private bool _isEmpty = true;

    // Baseline
    [ObservableProperty] private string _overallAvgCpuLabel = "—";
    /// <summary>
    /// "—" is the placeholder shown until a stored session gives a value.
    /// </summary>
    [ObservableProperty] private string _overallAvgRamLabel = "—";
    [ObservableProperty] private string _totalNetworkLabel = "—";
    [ObservableProperty] private string _overallAvgGpuVramLabel = "—";

    // Launch / first-actionable
    [ObservableProperty] private string _launchCountLabel = string.Empty;
    /// <summary>
    /// The launch figures start at "—", while the count, latest method and trend texts start empty,
    /// so those lines show nothing until a value is set.
    /// </summary>
    [ObservableProperty] private string _launchTypicalLabel = "—";
    [ObservableProperty] private string _launchFastestLabel = "—";
    [ObservableProperty] private string _launchSlowestLabel = "—";
    [ObservableProperty] private string _launchReadyLabel = "—";
    [ObservableProperty] private string _launchSteadyLabel = "—";
    [ObservableProperty] private string _launchPeakCpuLabel = "—";
    [ObservableProperty] private string _launchPeakMemLabel = "—";
    [ObservableProperty] private string _launchLatestLabel = "—";
    [ObservableProperty] private string _launchLatestMethodLabel = string.Empty;
    [ObservableProperty] private string _launchTrendLabel = string.Empty;
    [ObservableProperty] private string _launchTrendSummary = string.Empty;
    /// <summary>
    /// The brush and icon fields hold key and class strings rather than objects. The defaults are
    /// the neutral state: a muted brush and an equals icon, meaning no launch trend.
    /// </summary>
    [ObservableProperty] private string _launchTrendBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _launchTrendSoftBrushKey = "InputBackgroundBrush";
    [ObservableProperty] private string _launchTrendIconValue = "fa-solid fa-equals";
    /// <summary>
    /// The collections are get-only, so bindings keep one instance for the page's lifetime, and new
    /// data has to replace their contents in place.
    /// </summary>
    public ObservableCollection<double> LaunchDurationSeries { get; } = new();
    public ObservableCollection<LaunchMethodRowViewModel> LaunchMethodRows { get; } = new();
    [ObservableProperty] private string _launchLegacyNote = string.Empty;
    // Collapsible state of the "Launch by method" line chart card.
    [ObservableProperty] private bool _isLaunchChartVisible = true;

    // Per-session raw values recorded alongside the aggregate series, indexed in session
    // order. The annotation lists are 1:1 with the data lists: 0 = normal (no flag),
    // 1 = >30% degradation vs baseline, 2 = >50% degradation. Drive the dashed dot
    // overlay on each card's chart.
    private readonly List<double> _perSessionCpu = new();
    /// <summary>
    /// These private lists hold the raw per-session values and flags, and the public series and
    /// annotation collections further down are the ones the charts bind to.
    /// </summary>
    private readonly List<double> _perSessionRamMb = new();
    private readonly List<double> _perSessionNetMb = new();
    private readonly List<double> _perSessionGpuVramMb = new();
    private readonly List<int> _perSessionCpuAnnotations = new();
    private readonly List<int> _perSessionRamAnnotations = new();
    private readonly List<int> _perSessionNetAnnotations = new();
    private readonly List<int> _perSessionGpuAnnotations = new();

    /// <summary>
    /// Session start times, kept in a plain list beside the per-session value lists.
    /// </summary>
    private readonly List<DateTimeOffset> _perSessionStartedAt = new();
    [ObservableProperty] private string _longTermHeaderLabel = string.Empty;
    public ObservableCollection<LongTermTrendRowViewModel> LongTermTrendRows { get; } = new();
    /// <summary>
    /// The spike-trend card defaults to a bolt icon with warning brushes, unlike the other cards,
    /// which start muted.
    /// </summary>
    [ObservableProperty] private string _spikeTrendHeadline = string.Empty;
    [ObservableProperty] private string _spikeTrendSubLine = string.Empty;
    [ObservableProperty] private string _spikeTrendRateLabel = string.Empty;
    [ObservableProperty] private string _spikeTrendIconValue = "fa-solid fa-bolt";
    [ObservableProperty] private string _spikeTrendBrushKey = "WarningBrush";
    [ObservableProperty] private string _spikeTrendSoftBrushKey = "WarningSoftBrush";
    /// <summary>
    /// Branch names, exposed as an observable collection so a bound list updates as names are added
    /// or removed.
    /// </summary>
    public ObservableCollection<string> KnownBranches { get; } = new();
    [ObservableProperty] private string _branchComparisonSampleLabel = string.Empty;
    [ObservableProperty] private string _branchComparisonStatusLabel = string.Empty;
    [ObservableProperty] private string _branchComparisonStatusBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _branchComparisonStatusSoftBrushKey = "InputBackgroundBrush";
    [ObservableProperty] private string _branchComparisonStatusIconValue = "fa-solid fa-circle-check";
    [ObservableProperty] private string _branchComparisonSummaryLabel = string.Empty;
    [ObservableProperty] private string _branchComparisonWorstImpactLabel = string.Empty;
    /// <summary>
    /// Each branch metric has four fields: delta text, icon, brush key and detail. They start
    /// neutral ("—", a minus icon, a muted brush) until a comparison fills them.
    /// </summary>
    [ObservableProperty] private string _branchCpuDeltaText = "—";
    [ObservableProperty] private string _branchCpuDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _branchCpuDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _branchCpuDeltaDetail = string.Empty;
    [ObservableProperty] private string _branchRamDeltaText = "—";
    [ObservableProperty] private string _branchRamDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _branchRamDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _branchRamDeltaDetail = string.Empty;
    [ObservableProperty] private string _branchNetworkDeltaText = "—";
    [ObservableProperty] private string _branchNetworkDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _branchNetworkDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _branchNetworkDeltaDetail = string.Empty;

    // Per-metric baseline detail (window + min/typical/max + sparkline).
    [ObservableProperty] private string _baselineWindowLabel = "—";
    [ObservableProperty] private string _baselineCpuLabel = "—";
    /// <summary>
    /// Core count and frequency start empty rather than "—", so those lines show nothing when there
    /// is no value.
    /// </summary>
    [ObservableProperty] private string _baselineCpuCoresLabel = string.Empty;
    [ObservableProperty] private string _baselineCpuFrequencyLabel = string.Empty;
    [ObservableProperty] private string _baselineRamLabel = "—";
    [ObservableProperty] private string _baselineNetworkLabel = "—";
    [ObservableProperty] private string _baselineLaunchLabel = "—";
    [ObservableProperty] private string _baselineGpuVramLabel = "—";
    /// <summary>
    /// Spike cards, kept as a get-only collection like the other bound collections.
    /// </summary>
    public ObservableCollection<ComparisonSpikeCardViewModel> ProjectSpikes { get; } = new();
    /// <summary>
    /// Each baseline trend has text, icon and brush fields. The text starts empty, so the indicator
    /// shows no wording until a trend is computed.
    /// </summary>
    [ObservableProperty] private string _baselineCpuTrendText = string.Empty;
    [ObservableProperty] private string _baselineCpuTrendIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _baselineCpuTrendBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _baselineRamTrendText = string.Empty;
    [ObservableProperty] private string _baselineRamTrendIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _baselineRamTrendBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _baselineNetworkTrendText = string.Empty;
    [ObservableProperty] private string _baselineNetworkTrendIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _baselineNetworkTrendBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _baselineLaunchTrendText = string.Empty;
    [ObservableProperty] private string _baselineLaunchTrendIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _baselineLaunchTrendBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _baselineGpuTrendText = string.Empty;
    [ObservableProperty] private string _baselineGpuTrendIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _baselineGpuTrendBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _baselineFirstRunSummary = string.Empty;

    // Health status summary.
    [ObservableProperty] private string _healthStatusLabel = "—";
    [ObservableProperty] private string _healthSummaryLabel = "—";
    [ObservableProperty] private string _healthStatusBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthStatusSoftBrushKey = "InputBackgroundBrush";
    [ObservableProperty] private string _healthStatusIconValue = "fa-solid fa-circle-check";
    [ObservableProperty] private string _healthWorstImpactLabel = string.Empty;

    // Confidence ring on Health tab.
    [ObservableProperty] private string _healthConfidenceLabel = string.Empty;
    [ObservableProperty] private string _healthConfidenceBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthConfidenceSoftBrushKey = "InputBackgroundBrush";
    [ObservableProperty] private string _healthConfidenceIconValue = "fa-solid fa-circle-info";
    [ObservableProperty] private string _healthSampleSizeLabel = string.Empty;
    /// <summary>
    /// Factor rows behind the confidence ring, shown beside the overall label below.
    /// </summary>
    public ObservableCollection<ConfidenceFactorRowViewModel> ConfidenceFactors { get; } = new();
    [ObservableProperty] private string _confidenceOverallLabel = string.Empty;

    // Per-metric delta cards on Health tab.
    [ObservableProperty] private string _healthCpuDeltaText = "—";
    [ObservableProperty] private string _healthCpuDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthCpuDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthCpuDeltaDetail = string.Empty;

    [ObservableProperty] private string _healthRamDeltaText = "—";
    [ObservableProperty] private string _healthRamDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthRamDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthRamDeltaDetail = string.Empty;

    [ObservableProperty] private string _healthNetworkDeltaText = "—";
    [ObservableProperty] private string _healthNetworkDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthNetworkDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthNetworkDeltaDetail = string.Empty;

    [ObservableProperty] private string _healthSpikeDeltaText = "—";
    [ObservableProperty] private string _healthSpikeDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthSpikeDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthSpikeDeltaDetail = string.Empty;

    [ObservableProperty] private string _healthDiskDeltaText = "—";
    [ObservableProperty] private string _healthDiskDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthDiskDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthDiskDeltaDetail = string.Empty;

    [ObservableProperty] private string _healthGpuDeltaText = "—";
    [ObservableProperty] private string _healthGpuDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthGpuDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthGpuDeltaDetail = string.Empty;

    [ObservableProperty] private string _healthGpuUsageDeltaText = "—";
    [ObservableProperty] private string _healthGpuUsageDeltaIcon = "fa-solid fa-minus";
    [ObservableProperty] private string _healthGpuUsageDeltaBrushKey = "TextMutedBrush";
    [ObservableProperty] private string _healthGpuUsageDeltaDetail = string.Empty;

    // Compose raw + extra line for each metric tile on Health so we can show plain absolute
    // alongside the "higher/lower than usual by N%" framing without doing string concat in XAML.
    [ObservableProperty] private string _healthCpuRawLine = string.Empty;
    [ObservableProperty] private string _healthCpuExtraLine = string.Empty;

    /// <summary>
    /// Each metric has a raw line and an extra line, both empty until a reload sets them.
    /// </summary>
    [ObservableProperty] private string _healthRamRawLine = string.Empty;
    [ObservableProperty] private string _healthRamExtraLine = string.Empty;

    [ObservableProperty] private string _healthNetworkRawLine = string.Empty;
    [ObservableProperty] private string _healthNetworkExtraLine = string.Empty;

    [ObservableProperty] private string _healthDiskRawLine = string.Empty;
    [ObservableProperty] private string _healthDiskExtraLine = string.Empty;

    [ObservableProperty] private string _healthGpuRawLine = string.Empty;
    [ObservableProperty] private string _healthGpuExtraLine = string.Empty;

    [ObservableProperty] private string _healthGpuUsageRawLine = string.Empty;
    [ObservableProperty] private string _healthGpuUsageExtraLine = string.Empty;

    // Regression banner at the top of Baseline/Health.
    [ObservableProperty] private string _regressionBannerIcon = "fa-solid fa-triangle-exclamation";
    [ObservableProperty] private string _regressionBannerTitle = string.Empty;
    [ObservableProperty] private string _regressionBannerHeadline = string.Empty;
    [ObservableProperty] private string _regressionBannerDelta = string.Empty;
    [ObservableProperty] private string _regressionBannerSecondaryLine = string.Empty;
    [ObservableProperty] private string _regressionBannerContext = string.Empty;
    [ObservableProperty] private string _regressionBannerStatusLabel = string.Empty;
    [ObservableProperty] private string _regressionBannerBrushKey = "WarningBrush";
    [ObservableProperty] private string _regressionBannerSoftBrushKey = "WarningSoftBrush";

    /// <summary>
    /// Bound chart series, one point per session. The annotation collections below must stay the
    /// same length and order as these.
    /// </summary>
    public ObservableCollection<double> CpuSeries { get; } = new();
    public ObservableCollection<double> RamSeries { get; } = new();
    public ObservableCollection<double> NetworkSeries { get; } = new();
    public ObservableCollection<double> GpuVramSeries { get; } = new();

    /// <summary>
    /// Per-session flag for each chart, 1:1 with the data lists. The chart control
    /// inspects flags to draw concentric dashed circles over degraded dots.
    /// 0 = normal, 1 = more than 30% degraded, 2 = more than 50% degraded.
    /// </summary>
    public ObservableCollection<int> CpuAnnotations { get; } = new();
    /// <summary>
    /// The flags must line up with RamSeries index by index. Flag 2 at index 4 marks the fifth RAM
    /// dot as more than 50% degraded.
    /// </summary>
    public ObservableCollection<int> RamAnnotations { get; } = new();
    public ObservableCollection<int> NetworkAnnotations { get; } = new();
    public ObservableCollection<int> GpuVramAnnotations { get; } = new();

    /// <summary>
    /// Three date labels for the chart axis: start, middle and end.
    /// </summary>
    [ObservableProperty] private string _chartDateStartLabel = string.Empty;
    [ObservableProperty] private string _chartDateMidLabel = string.Empty;
    [ObservableProperty] private string _chartDateEndLabel = string.Empty;

    /// <summary>
    /// Three stages of session rows: _allSessionRows is the full loaded set (and the cap banner
    /// reads its count), _filteredSessions can be swapped for a new list, and SessionRows holds
    /// what is displayed.
    /// </summary>
    private readonly List<SessionHistoryRowViewModel> _allSessionRows = new();
    private List<SessionHistoryRowViewModel> _filteredSessions = new();

    public ObservableCollection<SessionHistoryRowViewModel> SessionRows { get; } = new();
    /// <summary>
    /// The page count starts at 1, so a page with no sessions still counts one page.
    /// </summary>
    [ObservableProperty] private int _sessionPageCount = 1;
    [ObservableProperty] private string _sessionPageLabel = string.Empty;

    # endregion

    /// <summary>
    /// Tab index 0, 1 and 2 map to Baseline, Health and Launch. Any other index makes all three
    /// false.
    /// </summary>
    public bool IsBaselineTabSelected => SelectedBaselineTabIndex == 0;
    public bool IsHealthTabSelected => SelectedBaselineTabIndex == 1;
    public bool IsLaunchTabSelected => SelectedBaselineTabIndex == 2;

    /// <summary>
    /// On the Launch tab exactly one of these is true, depending on the verdict gate. On any other
    /// tab both are false, so neither the content nor the lock shows.
    /// </summary>
    public bool IsLaunchRealContentVisible => IsLaunchTabSelected && CanSeeRegressionVerdict;
    public bool IsLaunchLockedVisible => IsLaunchTabSelected && !CanSeeRegressionVerdict;

    /// <summary>
    /// The chart starts expanded, so the icon starts as chevron-up and turns to chevron-down once
    /// the card is collapsed.
    /// </summary>
    public string LaunchChartChevron => IsLaunchChartVisible
        ? "fa-solid fa-chevron-up"
        : "fa-solid fa-chevron-down";
}
