using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.Views.Dialogs;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Monitor page. Hosts a <see cref="ProcessListViewModel"/>,
/// a <see cref="TerminalPanelViewModel"/>, and per-metric charts.
/// Driven by <see cref="IMonitoringHub"/> while a session is attached.
/// </summary>
public sealed partial class MonitorPageViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly IMonitoringHub _hub;
    private readonly IAnomalyHub _anomalyHub;
    private readonly IAnomalyStore _anomalyStore;
    private readonly IGitService _git;
    private readonly UiThreadDispatcher _ui;
    private readonly ILogger<MonitorPageViewModel> _logger;
    private readonly SessionManager _sessions;
    private readonly INavigationService _navigation;
    private readonly IServiceProviderAccessor _services;
    private readonly IFeatureGate _gate;
    private IDisposable? _sampleSubscription;
    private IDisposable? _anomalySubscription;
    private const int InlineAlertVisibilitySeconds = 10;
    private DispatcherTimer? _inlineAlertTimer;
    public event EventHandler<Guid?>? ActiveProjectChanged;

    [ObservableProperty]
    private string _backendName = string.Empty;

    [ObservableProperty]
    private string _projectName = "No active project";

    /// <summary>
    /// Current git branch of the active project's directory. Empty when the
    /// project is not a git repo, git is not in <c>PATH</c>, or the lookup
    /// failed. Lazy-loaded on project attach on a background task so the
    /// monitor surface stays responsive.
    /// </summary>
    [ObservableProperty]
    private string _gitBranch = string.Empty;

    [ObservableProperty]
    private string _statusText = "Idle";

    /// <summary>
    /// True when a <c>ProcessSession</c> is currently attached and emitting
    /// samples. False in the empty state when only the project context is
    /// loaded.
    /// </summary>
    [ObservableProperty]
    private bool _isMonitoring;

    [ObservableProperty]
    private bool _hasSession;

    [ObservableProperty]
    private bool _isStarting;

    [ObservableProperty]
    private int _selectedTabIndex;

    public const int TabCpu = 0;
    public const int TabRam = 1;
    public const int TabNetwork = 2;
    public const int TabDisk = 3;
    public const int TabGpu = 4;
    public const int TabProcesses = 5;
    public const int TabOutput = 6;

    [ObservableProperty]
    private string _inlineAlertTitle = string.Empty;

    [ObservableProperty]
    private string _inlineAlertDeltaLabel = string.Empty;

    [ObservableProperty]
    private string _inlineAlertMessage = string.Empty;

    [ObservableProperty]
    private string _inlineAlertIcon = "fa-solid fa-bolt";

    [ObservableProperty]
    private AnomalySeverity _inlineAlertSeverity;

    [ObservableProperty]
    private bool _hasPrivateMemory;

    [ObservableProperty]
    private bool _showPrivateMemory;

    [ObservableProperty]
    private string _inlineAlertDeltaBrushKey = "ErrorBrush";

    [ObservableProperty]
    private string _inlineAlertDeltaSoftBrushKey = "ErrorSoftBrush";

    [ObservableProperty]
    private AnomalyMetric _inlineAlertMetric;

    [ObservableProperty]
    private bool _isInlineAlertVisible;

    /// <summary>
    /// Map an <see cref="AnomalyMetric"/> emitted by the anomaly detector to the
    /// monitor tab index that owns the relevant live metric.
    /// </summary>
    public static int TabForMetric(AnomalyMetric metric) => metric switch
    {
        AnomalyMetric.Cpu => TabCpu,
        AnomalyMetric.LaunchPeakCpu => TabCpu,
        AnomalyMetric.LaunchDuration => TabCpu,
        AnomalyMetric.MemoryAvg => TabRam,
        AnomalyMetric.MemoryPeak => TabRam,
        AnomalyMetric.LaunchPeakMemory => TabRam,
        AnomalyMetric.NetworkSent => TabNetwork,
        AnomalyMetric.NetworkReceived => TabNetwork,
        AnomalyMetric.DiskRead => TabDisk,
        AnomalyMetric.DiskWrite => TabDisk,
        _ => TabCpu
    };

    private void ShowInlineAlert(Anomaly anomaly)
    {
        // Only Warning + Critical deserve the floating toast. Info anomalies stay in
        // the per-metric list, no chrome.
        if (anomaly.Severity < AnomalySeverity.Warning) return;

        InlineAlertMetric = anomaly.Metric;
        InlineAlertSeverity = anomaly.Severity;
        InlineAlertTitle = BuildInlineTitle(anomaly);
        InlineAlertMessage = StripDeltaPrefix(anomaly.ComparisonText ?? string.Empty);
        InlineAlertDeltaLabel = ExtractDeltaLabel(anomaly);
        InlineAlertIcon = anomaly.Kind switch
        {
            AnomalyKind.Spike => "fa-solid fa-bolt",
            AnomalyKind.Drift => "fa-solid fa-wave-square",
            AnomalyKind.Regression => "fa-solid fa-arrow-trend-up",
            AnomalyKind.LaunchAnomaly => "fa-solid fa-rocket",
            _ => "fa-solid fa-triangle-exclamation"
        };
        // A delta that starts with '-' is a decrease and uses the success brushes. An empty delta
        // uses the error brushes.
        var deltaIsImprovement = !string.IsNullOrEmpty(InlineAlertDeltaLabel)
            && InlineAlertDeltaLabel.StartsWith('-');
        InlineAlertDeltaBrushKey = deltaIsImprovement ? "SuccessBrush" : "ErrorBrush";
        InlineAlertDeltaSoftBrushKey = deltaIsImprovement ? "SuccessSoftBrush" : "ErrorSoftBrush";
        IsInlineAlertVisible = true;

        // Stop and Start restart the full 10-second window, so each new alert gets its own
        // countdown. The handler is removed before being added so the single reused timer never
        // holds it twice.
        _inlineAlertTimer?.Stop();
        _inlineAlertTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(InlineAlertVisibilitySeconds) };
        _inlineAlertTimer.Tick -= OnInlineAlertTimerTick;
        _inlineAlertTimer.Tick += OnInlineAlertTimerTick;
        _inlineAlertTimer.Start();
    }

    private void OnInlineAlertTimerTick(object? sender, EventArgs e) => ClearInlineAlert();

    [RelayCommand]
    private void OpenInlineAlertTab()
    {
        SelectedTabIndex = TabForMetric(InlineAlertMetric);
        ClearInlineAlert();
    }

    [RelayCommand]
    private void DismissInlineAlert() => ClearInlineAlert();

    /// <summary>
    /// Metric, severity, icon and brush keys are kept, so OpenInlineAlertTab can still read
    /// InlineAlertMetric after the alert has been cleared.
    /// </summary>
    private void ClearInlineAlert()
    {
        _inlineAlertTimer?.Stop();
        IsInlineAlertVisible = false;
        InlineAlertTitle = string.Empty;
        InlineAlertDeltaLabel = string.Empty;
        InlineAlertMessage = string.Empty;
    }

    public bool IsCpuTabSelected => SelectedTabIndex == TabCpu;
    public bool IsRamTabSelected => SelectedTabIndex == TabRam;
    public bool IsNetworkTabSelected => SelectedTabIndex == TabNetwork;
    public bool IsDiskTabSelected => SelectedTabIndex == TabDisk;
    public bool IsGpuTabSelected => SelectedTabIndex == TabGpu;
    public bool IsProcessesTabSelected => SelectedTabIndex == TabProcesses;
    public bool IsOutputTabSelected => SelectedTabIndex == TabOutput;

    /// <summary>
    /// GPU tab is only meaningful when GPU monitoring is opted in for the
    /// active project.
    /// </summary>
    public bool ShowGpuStats => ActiveProject?.IncludeGpu ?? false;

    /// <summary>
    /// Which <see cref="MetricStatsViewModel"/> the RAM hero and metadata read from. Flips
    /// based on <see cref="ShowPrivateMemory"/>: full working set (default) vs PSS-equivalent
    /// private working set (Win32), which excludes shared DLL pages.
    /// </summary>
    public MetricStatsViewModel ActiveMemoryStats => ShowPrivateMemory ? PrivateMemoryStats : MemoryStats;

    public string MemoryModeLabel => ShowPrivateMemory ? "private" : "full";
    /// <summary>Historical anomalies paged for the CPU tab; pager appears under the Spikes list.</summary>
    public PagedAnomalyView CpuAnomaliesPage { get; }

    /// <summary>Historical anomalies paged for the RAM tab.</summary>
    public PagedAnomalyView MemoryAnomaliesPage { get; }

    /// <summary>Historical anomalies paged for the Network tab.</summary>
    public PagedAnomalyView NetworkAnomaliesPage { get; }

    /// <summary>Historical anomalies paged for the Disk tab.</summary>
    public PagedAnomalyView DiskAnomaliesPage { get; }

    /// <summary>Lists bind to these; each grows newest-first.</summary>
    public ObservableCollection<AnomalyRowViewModel> CpuAnomalies { get; } = new();
    public ObservableCollection<AnomalyRowViewModel> MemoryAnomalies { get; } = new();
    public ObservableCollection<AnomalyRowViewModel> NetworkAnomalies { get; } = new();
    public ObservableCollection<AnomalyRowViewModel> DiskAnomalies { get; } = new();

    /// <summary>Whether the CPU tab has any critical or warning spikes to show.</summary>
    public bool CpuHasNoSpikes => CpuCriticalSummary.Count == 0 && CpuWarningSummary.Count == 0;
    /// <summary>Whether the RAM tab has any critical or warning spikes to show.</summary>
    public bool MemoryHasNoSpikes => MemoryCriticalSummary.Count == 0 && MemoryWarningSummary.Count == 0;
    /// <summary>Whether the Network tab has any critical or warning spikes to show.</summary>
    public bool NetworkHasNoSpikes => NetworkCriticalSummary.Count == 0 && NetworkWarningSummary.Count == 0;
    /// <summary>Whether the Disk tab has any critical or warning spikes to show.</summary>
    public bool DiskHasNoSpikes => DiskCriticalSummary.Count == 0 && DiskWarningSummary.Count == 0;

    /// <summary>Whether the current user has a Pro subscription — gates the regression-verdict features.</summary>
    public bool IsPro => _gate.CanSeeRegressionVerdict;

    /// <summary>Inverse of <see cref="IsPro"/> — useful for upgrade prompts.</summary>
    public bool IsFree => !IsPro;

    /// <summary>Last 120 samples per metric — kept small so freq charts stay snappy.</summary>
    public ObservableCollection<double> CpuHistory { get; } = new();
    public ObservableCollection<double> MemoryHistory { get; } = new();
    public ObservableCollection<double> PrivateMemoryHistory { get; } = new();
    public ObservableCollection<double> NetworkSentHistory { get; } = new();
    public ObservableCollection<double> NetworkReceivedHistory { get; } = new();
    public ObservableCollection<double> DiskReadHistory { get; } = new();
    public ObservableCollection<double> DiskWriteHistory { get; } = new();
    public ObservableCollection<double> GpuUtilizationHistory { get; } = new();
    public ObservableCollection<double> GpuDedicatedVramHistory { get; } = new();
    public ObservableCollection<double> GpuSharedVramHistory { get; } = new();

    public MetricStatsViewModel CpuStats { get; } = new();
    public MetricStatsViewModel MemoryStats { get; } = new();
    public MetricStatsViewModel PrivateMemoryStats { get; } = new();
    public MetricStatsViewModel NetworkSentStats { get; } = new();
    public MetricStatsViewModel NetworkReceivedStats { get; } = new();
    public MetricStatsViewModel DiskReadStats { get; } = new();
    public MetricStatsViewModel DiskWriteStats { get; } = new();
    public MetricStatsViewModel GpuUtilizationStats { get; } = new();
    public MetricStatsViewModel GpuDedicatedVramStats { get; } = new();
    public MetricStatsViewModel GpuSharedVramStats { get; } = new();

    public bool HasGpuAdapterName => !string.IsNullOrEmpty(GpuAdapterName);

    [ObservableProperty]
    private string? _gpuAdapterName = string.Empty;

    private CancellationTokenSource? _gitCts;
    private Guid? _lastSessionId;

    public MonitorPageViewModel(
        ProcessListViewModel processes,
        TerminalPanelViewModel terminal,
        IMonitoringHub hub,
        IAnomalyHub anomalyHub,
        IAnomalyStore anomalyStore,
        IGitService git,
        IPlatformBackend backend,
        SessionManager sessions,
        INavigationService navigation,
        IServiceProviderAccessor services,
        IFeatureGate gate,
        UiThreadDispatcher ui,
        ILogger<MonitorPageViewModel> logger)
    {
        Processes = processes;
        Terminal = terminal;
        _hub = hub;
        _anomalyHub = anomalyHub;
        _anomalyStore = anomalyStore;
        _git = git;
        _sessions = sessions;
        _navigation = navigation;
        _services = services;
        _gate = gate;
        _ui = ui;
        _logger = logger;
        BackendName = backend.Name;
        CpuAnomaliesPage = new PagedAnomalyView(CpuAnomalies);
        MemoryAnomaliesPage = new PagedAnomalyView(MemoryAnomalies);
        NetworkAnomaliesPage = new PagedAnomalyView(NetworkAnomalies);
        DiskAnomaliesPage = new PagedAnomalyView(DiskAnomalies);
        _sessions.SessionExited += OnSessionExited;
        _sessions.SessionStarted += OnSessionStarted;
        // Gate and language events are posted to the UI thread before raising bindings or
        // refreshing localized summaries.
        _gate.Changed += (_, _) => _ui.Post(() =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(IsFree));
        });
        LocalizationManager.LanguageChanged += (_, _) => _ui.Post(() =>
        {
            CpuCriticalSummary.RefreshLocalization();
            CpuWarningSummary.RefreshLocalization();
            MemoryCriticalSummary.RefreshLocalization();
            MemoryWarningSummary.RefreshLocalization();
            NetworkCriticalSummary.RefreshLocalization();
            NetworkWarningSummary.RefreshLocalization();
            DiskCriticalSummary.RefreshLocalization();
            DiskWarningSummary.RefreshLocalization();
            SpikeHeatmap.RefreshLocalization();
        });
    }

    public ProcessListViewModel Processes { get; }
    public TerminalPanelViewModel Terminal { get; }

    [RelayCommand]
    private void ViewSessionDetails()
    {
        // Falls back to the last session id so details stay reachable after the session has
        // stopped and been detached.
        var sessionId = ActiveSession?.Id ?? _lastSessionId;
        if (sessionId is not Guid sid || ActiveProject is null) return;
        try
        {
            var page = _services.Services.GetService<SessionDetailPageViewModel>();
            if (page is null) return;
            page.Load(ActiveProject.Id, sid);
            _navigation.NavigateTo(page);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ViewSessionDetails navigation failed");
        }
    }

    /// <summary>True when the current project's directory is inside a git repo.</summary>
    public bool HasGitBranch => !string.IsNullOrEmpty(GitBranch);

    /// <summary>True when a project is loaded but no session has been attached — drives the empty state.</summary>
    public bool ShowEmptyState => !HasSession && ActiveProject is not null;

    /// <summary>
    /// True when an active project is loaded but no session is running yet.
    /// Drives the monitor's centered Run-button surface — when a session is
    /// already attached (whether launched by this page, a tray menu, or a
    /// schedule), the surface shows the live CPU/RAM hero instead.
    /// </summary>
    public bool ShowStartButton => !IsMonitoring && ActiveProject is not null;

    public IProcessSession? ActiveSession { get; private set; }

    private Project? _activeProject;

    public Project? ActiveProject
    {
        get => _activeProject;
        // This is a hand-written property, so every derived flag has to be raised here.
        // ShowEmptyState is not among them, and callers raise it themselves.
        private set
        {
            _activeProject = value;
            OnPropertyChanged(nameof(ActiveProject));
            OnPropertyChanged(nameof(ShowGpuStats));
            OnPropertyChanged(nameof(ShowStartButton));
        }
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // The session is captured once so a concurrent detach cannot null it between the check and
        // the call. On success nothing is detached here.
        var session = ActiveSession;
        if (session is null) return;
        try
        {
            await _sessions.StopAsync(session.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stopping session failed");
            // The session may have exited between the user's click and our call —
            // detach locally so the UI does not stick on a dead Stop button.
            await DetachInternalAsync().ConfigureAwait(true);
            StatusText = "Stopped";
        }
    }

    [ObservableProperty]
    private int _connectionCount;

    [ObservableProperty]
    private int _establishedCount;

    [ObservableProperty]
    private string _connectionFilter = string.Empty;

    [ObservableProperty]
    private bool _showListeningConnections = true;

    [ObservableProperty]
    private HardwareCard _expandedHardwareCard;

    [ObservableProperty]
    private NetworkCard _expandedNetworkCard;

    public bool IsHardwareLayoutDefault => ExpandedHardwareCard == HardwareCard.None;

    public bool IsCpuExpanded => ExpandedHardwareCard == HardwareCard.Cpu;

    public bool IsMemoryExpanded => ExpandedHardwareCard == HardwareCard.Memory;

    public bool IsDiskExpanded => ExpandedHardwareCard == HardwareCard.Disk;

    public bool IsProcessesExpanded => ExpandedHardwareCard == HardwareCard.Processes;

    public bool IsOutputExpanded => ExpandedHardwareCard == HardwareCard.Output;

    [RelayCommand]
    private void ExpandHardwareCard(string? cardName)
    {
        // Parsing ignores case. Enum.TryParse also accepts numeric strings, and a null or unknown
        // name falls back to None, which restores the default layout.
        ExpandedHardwareCard = Enum.TryParse<HardwareCard>(cardName, ignoreCase: true, out var card)
            ? card
            : HardwareCard.None;
    }

    [RelayCommand]
    private void RestoreHardwareLayout()
    {
        ExpandedHardwareCard = HardwareCard.None;
    }

    [RelayCommand]
    private void OpenFloatingTerminal()
    {
        try
        {
            var controller = _services.Services.GetService<FloatingWindowController>();
            controller?.ShowFloatingTerminal();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Open floating terminal failed");
        }
    }

    public bool IsNetworkLayoutDefault => ExpandedNetworkCard == NetworkCard.None;

    public bool IsThroughputExpanded => ExpandedNetworkCard == NetworkCard.Throughput;

    public bool IsConnectionsExpanded => ExpandedNetworkCard == NetworkCard.Connections;

    [RelayCommand]
    private void ExpandNetworkCard(string? cardName)
    {
        ExpandedNetworkCard = Enum.TryParse<NetworkCard>(cardName, ignoreCase: true, out var card)
            ? card
            : NetworkCard.None;
    }

    [RelayCommand]
    private void RestoreNetworkLayout()
    {
        ExpandedNetworkCard = NetworkCard.None;
    }

    public ObservableCollection<NetworkConnectionViewModel> Connections { get; } = new();
    private IReadOnlyList<NetworkConnectionSnapshot> _latestConnections = Array.Empty<NetworkConnectionSnapshot>();

    public SpikeSummaryViewModel CpuCriticalSummary { get; } = new(AnomalySeverity.Critical);
    public SpikeSummaryViewModel CpuWarningSummary { get; } = new(AnomalySeverity.Warning);
    public SpikeSummaryViewModel MemoryCriticalSummary { get; } = new(AnomalySeverity.Critical);
    public SpikeSummaryViewModel MemoryWarningSummary { get; } = new(AnomalySeverity.Warning);
    public SpikeSummaryViewModel NetworkCriticalSummary { get; } = new(AnomalySeverity.Critical);
    public SpikeSummaryViewModel NetworkWarningSummary { get; } = new(AnomalySeverity.Warning);
    public SpikeSummaryViewModel DiskCriticalSummary { get; } = new(AnomalySeverity.Critical);
    public SpikeSummaryViewModel DiskWarningSummary { get; } = new(AnomalySeverity.Warning);
    public SpikeHeatmapViewModel SpikeHeatmap { get; } = new();

    private readonly HashSet<Guid> _seenAnomalyIds = new();

    private void RebuildConnectionView()
    {
        var filter = ConnectionFilter?.Trim();
        var hasFilter = !string.IsNullOrEmpty(filter);

        var desired = new List<NetworkConnectionViewModel>(_latestConnections.Count);
        var established = 0;

        foreach (var snapshot in _latestConnections)
        {
            if (!ShowListeningConnections && snapshot.State == TcpConnectionState.Listen)
                continue;
            if (snapshot.State == TcpConnectionState.Established)
                established++;

            var vm = new NetworkConnectionViewModel(snapshot);
            if (hasFilter && !MatchesFilter(vm, filter!))
                continue;

            desired.Add(vm);
        }

        // Established first, then listening.
        desired = desired
            .OrderBy(c => c.IsListening ? 1 : 0)
            .ThenBy(c => c.RemoteEndpoint, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.LocalEndpoint, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Reconcile: remove gone rows, then insert new ones so unchanged rows keep
        // their reference (and, on the next tick, fire no PropertyChanged notifications).
        var existing = Connections.ToDictionary(c => c.Key, c => c);
        // Connections must never hold two rows with the same Key, because the ToDictionary above
        // throws on a duplicate. Before this, rows are sorted so listening ones come last, then by
        // remote and local endpoint, ignoring case.
        var desiredKeys = new HashSet<string>(desired.Count, StringComparer.Ordinal);
        foreach (var vm in desired) desiredKeys.Add(vm.Key);

        // Walking backwards keeps indices that have not been visited yet valid while RemoveAt
        // shifts the tail.
        for (var i = Connections.Count - 1; i >= 0; i--)
        {
            if (!desiredKeys.Contains(Connections[i].Key)) Connections.RemoveAt(i);
        }

        for (var i = 0; i < desired.Count; i++)
        {
            var vm = desired[i];
            // A key that is already shown keeps its existing row object and position, and the
            // freshly built row for it is dropped. Only keys not shown yet are inserted at their
            // desired index, or appended once i passes the end of the list.
            if (existing.ContainsKey(vm.Key))
            {
                continue;
            }
            else if (i >= Connections.Count)
            {
                Connections.Add(vm);
            }
            else
            {
                Connections.Insert(i, vm);
            }
        }

        ConnectionCount = desired.Count;
        EstablishedCount = established;
    }

    /// <summary>
    /// The pid is matched as a substring, so the filter "12" also matches pid 4120.
    /// </summary>
    private static bool MatchesFilter(NetworkConnectionViewModel c, string filter)
        => c.RemoteEndpoint.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.LocalEndpoint.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.ProcessName.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.Pid.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Attaches the monitor to <paramref name="project"/>. If a session is
    /// already running for that project, every metric feed starts streaming
    /// immediately. If none is running yet, the page surfaces the project's
    /// metadata + the Run button and waits — the monitor stays attached to
    /// the project so a session started later (by Run, by another part of
    /// the app, by a tray launch) can take over without the user having to
    /// navigate again.
    /// </summary>
    public async Task AttachToProjectAsync(Project project, AnomalyMetric? focusMetric = null)
    {
        ArgumentNullException.ThrowIfNull(project);

        // The focus tab is chosen before attaching, so it applies whether or not a live session is
        // found.
        if (focusMetric is { } metric)
        {
            SelectedTabIndex = TabForMetric(metric);
        }

        // Session already live for this project — switch to it as usual.
        var session = _sessions.GetActiveSessionForProject(project.Id);
        if (session is not null)
        {
            await AttachAsync(session, project);
            return;
        }

        // Skip rebinding when we're already attached to this exact project
        // with a stopped session (e.g. user navigated back to the Monitor
        // page from the projects screen). Otherwise we'd nuke history and
        // re-fetch git on every navigation.
        if (ActiveProject is not null && ActiveProject.Id == project.Id && HasSession)
        {
            ProjectName = project.Name;
            return;
        }

        // No live session — publish project context, clear stale metrics,
        // and wait for the next launch to subscribe.
        await DetachInternalAsync().ConfigureAwait(true);
        ActiveProject = project;
        _lastSessionId = null;
        ProjectName = project.Name;
        StatusText = "Idle";
        HasSession = false;
        IsMonitoring = false;

        // Cancelling the previous token makes any earlier lookup still in flight discard its
        // result, both after its await and inside its UI post, so the branch of a previous project
        // can never overwrite this one.
        _gitCts?.Cancel();
        _gitCts = new CancellationTokenSource();
        GitBranch = string.Empty;
        _ = LoadGitBranchAsync(project.Directory, _gitCts.Token);

        OnPropertyChanged(nameof(ShowEmptyState));
        ActiveProjectChanged?.Invoke(this, project.Id);
    }

    /// <summary>
    /// Attaches the monitor to a live <paramref name="session"/>, replaying
    /// the hub's ring buffer so the charts populate immediately, and kicking
    /// off a background lookup of the git branch for the project directory.
    /// </summary>
    public async Task AttachAsync(IProcessSession session, Project project)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(project);

        // Already tracking this exact live session (e.g. a schedule fired while we
        // were already watching, or the same session was navigated to again). Just
        // refresh project context — clearing history or rebinding subscriptions
        // here would wipe mid-flight data.
        if (ActiveSession is not null && ActiveSession.Id == session.Id)
        {
            ProjectName = project.Name;
            ActiveProject = project;
            HasSession = true;
            _lastSessionId = session.Id;

            if (_sampleSubscription is null)
            {
                _sampleSubscription = _hub.Subscribe(session.Id, OnSampled);
            }
            if (_anomalySubscription is null)
            {
                var sid = session.Id;
                _anomalySubscription = _anomalyHub.Subscribe(a =>
                {
                    // The anomaly hub subscription is not scoped to a session, so anomalies from
                    // other sessions are filtered out here before marshalling to the UI thread.
                    if (a.SessionId != sid) return;
                    _ui.Post(() =>
                    {
                        AppendAnomaly(a);
                        ShowInlineAlert(a);
                    });
                });
            }
            IsMonitoring = true;
            return;
        }

        // Detach first so the previous session's sample and anomaly callbacks are gone before the
        // histories below are cleared and resubscribed.
        await DetachInternalAsync().ConfigureAwait(true);

        ActiveSession = session;
        ActiveProject = project;
        _lastSessionId = session.Id;
        ProjectName = project.Name;
        StatusText = $"Running · PID {session.RootPid}";
        HasSession = true;

        // Reset all chart histories before the new session starts streaming so
        // the lazy value pipelines don't compare new points against stale max
        // values from the previous run. Without this, deltas like
        // "+3.2×" the previous baseline show up for an instant after Run.
        CpuHistory.Clear();
        MemoryHistory.Clear();
        PrivateMemoryHistory.Clear();
        NetworkSentHistory.Clear();
        NetworkReceivedHistory.Clear();
        DiskReadHistory.Clear();
        DiskWriteHistory.Clear();
        GpuUtilizationHistory.Clear();
        GpuDedicatedVramHistory.Clear();
        GpuSharedVramHistory.Clear();
        CpuStats.Reset();
        MemoryStats.Reset();
        PrivateMemoryStats.Reset();
        HasPrivateMemory = false;
        NetworkSentStats.Reset();
        NetworkReceivedStats.Reset();
        DiskReadStats.Reset();
        DiskWriteStats.Reset();
        GpuUtilizationStats.Reset();
        GpuDedicatedVramStats.Reset();
        GpuSharedVramStats.Reset();
        GpuAdapterName = string.Empty;

        Connections.Clear();
        _latestConnections = Array.Empty<NetworkConnectionSnapshot>();
        ConnectionCount = 0;
        EstablishedCount = 0;

        ResetAnomalyState();

        await Terminal.AttachAsync(session).ConfigureAwait(true);
        // Subscribing after the histories and anomaly state have been reset keeps samples from the
        // new session from mixing with the previous run's buffers.
        _sampleSubscription = _hub.Subscribe(session.Id, OnSampled);
        var sessionId = session.Id;
        _anomalySubscription = _anomalyHub.Subscribe(a =>
        {
            if (a.SessionId != sessionId) return;
            // Live anomalies fan out here so the inline alert pops up as soon as the
            // threshold is crossed, not just at session finalise.
            _ui.Post(() =>
            {
                AppendAnomaly(a);
                ShowInlineAlert(a);
            });
        });
        // Historical rows load after the live subscription is in place. Any anomaly seen on both
        // paths is deduplicated in AppendAnomaly, and replayed rows never start a recovery timer.
        _ = LoadHistoricalAnomaliesAsync(session.Id);
        IsMonitoring = true;
        // A session that ended before the page attached raised its exit while it was not yet active.
        if (session.State != SessionState.Running) OnSessionExited(this, session);

        _gitCts?.Cancel();
        _gitCts = new CancellationTokenSource();
        GitBranch = string.Empty;
        _ = LoadGitBranchAsync(project.Directory, _gitCts.Token);

        ActiveProjectChanged?.Invoke(this, project.Id);
    }

    /// <summary>
    /// Resolves the active branch name on a background task, posting back to
    /// the UI thread to update <see cref="GitBranch"/>. Any failure (no git,
    /// not a repo, parse error) leaves the indicator hidden.
    /// </summary>
    private async Task LoadGitBranchAsync(string directory, CancellationToken ct)
    {
        string branch;
        try
        {
            var status = await _git.GetStatusAsync(directory, cancellationToken: ct).ConfigureAwait(false);
            // This is checked twice, once here and again inside the post. Cancellation can land
            // while the post is queued. A cancelled GetStatusAsync ends in the catch below and is
            // only logged at debug level.
            if (ct.IsCancellationRequested) return;
            // A null status leaves the branch empty, which hides the indicator through
            // HasGitBranch.
            branch = status?.CurrentBranch ?? string.Empty;
            _ui.Post(() =>
            {
                if (!ct.IsCancellationRequested) GitBranch = branch;
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Reading git branch for {Dir} failed", directory);
        }
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (ActiveProject is null) return;
        var vm = _services.Services.GetRequiredService<ProjectSettingsViewModel>();
        vm.Load(ActiveProject);
        var dialog = new ProjectSettingsDialog { DataContext = vm };
        // Without a desktop main window the dialog is not shown at all. A null result means the
        // dialog was cancelled and the project is left unchanged.
        var owner = MainWindow();
        if (owner is null) return;
        var updated = await dialog.ShowDialog<Project?>(owner);
        if (updated is not null)
        {
            ActiveProject = updated;
            ProjectName = updated.Name;
        }
    }

    [RelayCommand]
    private void OpenOverview()
    {
        if (ActiveProject is null) return;
        var page = _services.Services.GetRequiredService<ProjectOverviewViewModel>();
        page.Load(ActiveProject);
        _navigation.NavigateTo(page);
    }

    [RelayCommand]
    private void GoToHistory()
    {
        if (ActiveProject is null) return;
        var page = _services.Services.GetRequiredService<ProjectHistoryPageViewModel>();
        page.Load(ActiveProject);
        _navigation.NavigateTo(page);
    }

    [RelayCommand]
    private void GoToComparison()
    {
        if (ActiveProject is null) return;
        var page = _services.Services.GetRequiredService<SessionComparisonPageViewModel>();
        page.Load(ActiveProject);
        _navigation.NavigateTo(page);
    }

    /// <summary>
    /// Re-runs the project directly from the monitoring empty state without
    /// bouncing the user through Projects. The launched session is attached
    /// via <see cref="AttachAsync"/>, so the page transitions from the empty
    /// surface to live charts once the session attaches.
    /// </summary>
    [RelayCommand]
    private async Task RunActiveProjectAsync()
    {
        if (ActiveProject is null) return;
        try
        {
            IsStarting = true;
            var launcher = _services.Services.GetRequiredService<IProjectLauncher>();
            var session = await launcher.LaunchAsync(ActiveProject);
            // A null session from the launcher ends quietly, with no error dialog. The finally
            // block always clears IsStarting, including after a failure.
            if (session is null) return;
            await AttachAsync(session, ActiveProject);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Run from monitor empty state failed for {Name}", ActiveProject?.Name);
            var dialogs = _services.Services.GetRequiredService<IDialogService>();
            await dialogs.ShowErrorAsync(Loc.Get("Monitor_RunFailedTitle"), ex.Message);
        }
        finally
        {
            IsStarting = false;
        }
    }

    /// <summary>
    /// Toggles the dedicated floating monitor window for the active project.
    /// </summary>
    [RelayCommand]
    private void ToggleFloating()
    {
        if (ActiveProject is null) return;
        try
        {
            var controller = _services.Services.GetService<FloatingWindowController>();
            controller?.ToggleFloatingMonitor(ActiveProject.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Toggle floating monitor failed");
        }
    }

    private static Window? MainWindow()
        => (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    [RelayCommand]
    private async Task BackAsync()
    {
        // The detach runs before the project and session fields are cleared, so the subscriptions
        // are released while the ids are still set.
        await DetachInternalAsync().ConfigureAwait(true);
        ActiveSession = null;
        ActiveProject = null;
        _lastSessionId = null;
        HasSession = false;
        ProjectName = "No active project";
        StatusText = "Idle";
        GitBranch = string.Empty;
        _gitCts?.Cancel();
        ActiveProjectChanged?.Invoke(this, null);
        _navigation.NavigateTo<DashboardPageViewModel>();
    }

    /// <summary>
    /// Only subscriptions, the inline alert, the monitoring flag and the terminal are released.
    /// Histories, anomaly rows and HasSession stay, so a stopped session remains visible until the
    /// next attach. Terminal detach failures are swallowed so that the teardown always completes.
    /// </summary>
    private async Task DetachInternalAsync()
    {
        _sampleSubscription?.Dispose();
        _sampleSubscription = null;
        _anomalySubscription?.Dispose();
        _anomalySubscription = null;
        ClearInlineAlert();
        IsMonitoring = false;
        ActiveSession = null;
        try { await Terminal.DetachAsync().ConfigureAwait(false); } catch { /* ignore */ }
    }

    private void OnSessionStarted(object? sender, IProcessSession session)
    {
        if (_sessions.GetProjectId(session.Id) is not { } projectId) return;
        var current = ActiveProject;
        if (current is null || current.Id != projectId) return;
        if (ActiveSession is not null && ActiveSession.Id == session.Id) return;

        _ui.Post(async () =>
        {
            var stillActive = ActiveProject;
            if (stillActive is null || stillActive.Id != projectId) return;
            try
            {
                await AttachAsync(session, stillActive).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-attach on SessionStarted failed for {Project}", stillActive.Name);
            }
        });
    }

    private void OnSessionExited(object? sender, IProcessSession session)
    {
        if (ActiveSession is null || ActiveSession.Id != session.Id) return;
        _ui.Post(async () =>
        {
            try { await DetachInternalAsync().ConfigureAwait(true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Detach on session exit failed"); }
            // A null ExitCode yields plain "Stopped".
            StatusText = session.ExitCode is { } code ? $"Stopped · exit code {code}" : "Stopped";
            IsMonitoring = false;
        });
    }

    private void OnSampled(SessionSnapshot snap)
    {
        if (ActiveSession is null) return;
        // Sampling keeps running off the ring buffer, but the marshalled UI
        // mutation is wasted while the main window is hidden to the tray —
        // charts and metric popups are not visible. Gating here avoids the
        // per-sample dispatcher post + observable churn for an invisible UI.
        if (!WindowActivity.MainWindowVisible) return;
        _ui.Post(() =>
        {
            // Checked again on the UI thread because a detach can run between the post and its
            // execution, and a late sample must not land after the page has detached.
            if (ActiveSession is null) return;

            var cpu = Math.Round(snap.Aggregate.CpuPercent, 1);
            // Bytes are converted to MiB and rounded to one decimal: 268435456 bytes becomes
            // 256.0.
            var mem = Math.Round(snap.Aggregate.WorkingSetBytes / (1024.0 * 1024), 1);
            var sent = snap.Aggregate.NetworkSentBytesPerSec;
            var recv = snap.Aggregate.NetworkReceivedBytesPerSec;
            var read = snap.Aggregate.DiskReadBytesPerSec;
            var write = snap.Aggregate.DiskWriteBytesPerSec;

            AppendBounded(CpuHistory, cpu);
            AppendBounded(MemoryHistory, mem);
            AppendBounded(NetworkSentHistory, sent);
            AppendBounded(NetworkReceivedHistory, recv);
            AppendBounded(DiskReadHistory, read);
            AppendBounded(DiskWriteHistory, write);

            CpuStats.UpdateFrom(CpuHistory, cpu);
            MemoryStats.UpdateFrom(MemoryHistory, mem);
            // Private working set is charted only when the reading is positive. HasPrivateMemory
            // then stays true until the next AttachAsync resets it.
            if (snap.Aggregate.PrivateWorkingSetBytes > 0)
            {
                var priv = Math.Round(snap.Aggregate.PrivateWorkingSetBytes / (1024.0 * 1024), 1);
                AppendBounded(PrivateMemoryHistory, priv);
                PrivateMemoryStats.UpdateFrom(PrivateMemoryHistory, priv);
                HasPrivateMemory = true;
            }
            NetworkSentStats.UpdateFrom(NetworkSentHistory, sent);
            NetworkReceivedStats.UpdateFrom(NetworkReceivedHistory, recv);
            DiskReadStats.UpdateFrom(DiskReadHistory, read);
            DiskWriteStats.UpdateFrom(DiskWriteHistory, write);

            if (snap.Aggregate.GpuSupported)
            {
                var gpu = Math.Round(snap.Aggregate.GpuPercent, 1);
                var ded = Math.Round(snap.Aggregate.GpuDedicatedVramBytes / (1024.0 * 1024), 1);
                var shr = Math.Round(snap.Aggregate.GpuSharedVramBytes / (1024.0 * 1024), 1);
                AppendBounded(GpuUtilizationHistory, gpu);
                AppendBounded(GpuDedicatedVramHistory, ded);
                AppendBounded(GpuSharedVramHistory, shr);
                GpuUtilizationStats.UpdateFrom(GpuUtilizationHistory, gpu);
                GpuDedicatedVramStats.UpdateFrom(GpuDedicatedVramHistory, ded);
                GpuSharedVramStats.UpdateFrom(GpuSharedVramHistory, shr);
            }
            // Only a non-empty adapter name overwrites the current one, so the last known name
            // persists across samples that omit it.
            if (!string.IsNullOrEmpty(snap.Aggregate.GpuAdapterName))
            {
                GpuAdapterName = snap.Aggregate.GpuAdapterName;
            }

            Processes.Update(snap.Processes);

            _latestConnections = snap.Connections;
            RebuildConnectionView();

            TrackRecovery(CpuAnomalies, cpu);
            // Memory recovery is checked against raw WorkingSetBytes rather than the MiB value
            // plotted in the chart. Network and disk use the larger of their two directions, so
            // both directions must be at or under the threshold before a row recovers.
            TrackRecovery(MemoryAnomalies, snap.Aggregate.WorkingSetBytes);
            TrackRecovery(NetworkAnomalies, Math.Max(sent, recv));
            TrackRecovery(DiskAnomalies, Math.Max(read, write));
        });
    }

    /// <summary>
    /// When the current reading falls back inside the recording baseline, stamp each
    /// still-pending row's recovery duration. Tolerance is a flat 10 % above baseline
    /// so rolling-baseline noise doesn't immediately "recover" the row.
    /// The row checks <see cref="AnomalyRowViewModel.RecoveryPending"/> first, so this
    /// loop is effectively a no-op once the rows have all been recovered.
    /// </summary>
    private static void TrackRecovery(ObservableCollection<AnomalyRowViewModel> rows, double currentValue)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!row.RecoveryPending) continue;
            if (row.Anomaly.BaselineValue is not { } baseline) continue;
            if (baseline <= 0) continue;

            // 10 % tolerance band above the recording baseline.
            var threshold = baseline * (1 + RecoveryToleranceFraction);
            if (currentValue > threshold) continue;

            var elapsed = DateTimeOffset.UtcNow - row.Anomaly.CapturedAt;
            row.MarkRecovered(elapsed);
        }
    }

    /// <summary>
    /// The loop, rather than a single removal, also trims a buffer that is already over the cap,
    /// keeping only the newest 120 samples.
    /// </summary>
    private static void AppendBounded(ObservableCollection<double> buffer, double value)
    {
        buffer.Add(value);
        while (buffer.Count > HistoryDisplayCount) buffer.RemoveAt(0);
    }

    /// <summary>How many trailing samples to keep on each metric chart.</summary>
    public const int HistoryDisplayCount = 120;

    /// <summary>Hard cap on retained anomalies per metric — older entries fall off the list but stay in storage.</summary>
    private const int AnomalyDisplayCap = 50;

    private const double RecoveryToleranceFraction = 0.10;

    private async Task LoadHistoricalAnomaliesAsync(Guid sessionId)
    {
        IReadOnlyList<Anomaly> stored;
        try
        {
            stored = await _anomalyStore.LoadForSessionAsync(sessionId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Loading historical anomalies for session {SessionId} failed", sessionId);
            return;
        }

        if (stored.Count == 0) return;

        _ui.Post(() =>
        {
            // The store load finishes asynchronously. This check stops rows from a previous
            // session being added after the page has moved on to another session or detached.
            if (ActiveSession is null || ActiveSession.Id != sessionId) return;
            foreach (var anomaly in stored)
            {
                AppendAnomaly(anomaly, isHistorical: true);
            }
        });
    }

    /// <summary>
    /// Routes <paramref name="anomaly"/> to the matching metric list, refreshes its
    /// severity-headed summary, and rebalances each list to <see cref="AnomalyDisplayCap"/>.
    /// Newest entries land at index 0 so the most recent spike reads first.
    /// </summary>
    private void AppendAnomaly(Anomaly anomaly, bool isHistorical = false)
    {
        // Both the live feed and the historical replay path use this call.
        // The dedupe guard keeps either path idempotent.
        if (!_seenAnomalyIds.Add(anomaly.Id))
        {
            return;
        }

        // LaunchDuration has no list here, although TabForMetric maps it to the CPU tab. Such
        // anomalies, and any unmapped metric, return below before the summary and heatmap are
        // updated, yet their id has already been recorded in _seenAnomalyIds.
        var list = anomaly.Metric switch
        {
            AnomalyMetric.Cpu => CpuAnomalies,
            AnomalyMetric.LaunchPeakCpu => CpuAnomalies,
            AnomalyMetric.MemoryAvg => MemoryAnomalies,
            AnomalyMetric.MemoryPeak => MemoryAnomalies,
            AnomalyMetric.LaunchPeakMemory => MemoryAnomalies,
            AnomalyMetric.NetworkSent => NetworkAnomalies,
            AnomalyMetric.NetworkReceived => NetworkAnomalies,
            AnomalyMetric.DiskRead => DiskAnomalies,
            AnomalyMetric.DiskWrite => DiskAnomalies,
            _ => null
        };
        if (list is null) return;

        var row = new AnomalyRowViewModel(anomaly);
        if (isHistorical) row.SuppressRecovery();
        // Each row goes to index 0, including historical replays. The last anomaly in stored order
        // therefore ends up on top. Trimming from the tail keeps at most AnomalyDisplayCap (50)
        // rows.
        list.Insert(0, row);
        while (list.Count > AnomalyDisplayCap) list.RemoveAt(list.Count - 1);

        var summary = SummaryFor(anomaly.Metric, anomaly.Severity);
        if (summary is not null)
        {
            summary.Update(row);
            OnPropertyChanged(nameof(CpuHasNoSpikes));
            OnPropertyChanged(nameof(MemoryHasNoSpikes));
            OnPropertyChanged(nameof(NetworkHasNoSpikes));
            OnPropertyChanged(nameof(DiskHasNoSpikes));
        }

        SpikeHeatmap.Increment(anomaly.Metric, anomaly.Severity);
    }

    private SpikeSummaryViewModel? SummaryFor(AnomalyMetric metric, AnomalySeverity severity)
    {
        // Anything that is not Critical, including Info, is counted in the Warning summary of its
        // metric.
        var critical = severity == AnomalySeverity.Critical;
        return metric switch
        {
            AnomalyMetric.Cpu => critical ? CpuCriticalSummary : CpuWarningSummary,
            AnomalyMetric.LaunchPeakCpu => critical ? CpuCriticalSummary : CpuWarningSummary,
            AnomalyMetric.MemoryAvg => critical ? MemoryCriticalSummary : MemoryWarningSummary,
            AnomalyMetric.MemoryPeak => critical ? MemoryCriticalSummary : MemoryWarningSummary,
            AnomalyMetric.LaunchPeakMemory => critical ? MemoryCriticalSummary : MemoryWarningSummary,
            AnomalyMetric.NetworkSent => critical ? NetworkCriticalSummary : NetworkWarningSummary,
            AnomalyMetric.NetworkReceived => critical ? NetworkCriticalSummary : NetworkWarningSummary,
            AnomalyMetric.DiskRead => critical ? DiskCriticalSummary : DiskWarningSummary,
            AnomalyMetric.DiskWrite => critical ? DiskCriticalSummary : DiskWarningSummary,
            _ => null
        };
    }

    private void ResetAnomalyState()
    {
        CpuAnomalies.Clear();
        MemoryAnomalies.Clear();
        NetworkAnomalies.Clear();
        DiskAnomalies.Clear();
        CpuCriticalSummary.Reset();
        CpuWarningSummary.Reset();
        MemoryCriticalSummary.Reset();
        MemoryWarningSummary.Reset();
        NetworkCriticalSummary.Reset();
        NetworkWarningSummary.Reset();
        DiskCriticalSummary.Reset();
        DiskWarningSummary.Reset();
        SpikeHeatmap.Reset();
        _seenAnomalyIds.Clear();
        OnPropertyChanged(nameof(CpuHasNoSpikes));
        OnPropertyChanged(nameof(MemoryHasNoSpikes));
        OnPropertyChanged(nameof(NetworkHasNoSpikes));
        OnPropertyChanged(nameof(DiskHasNoSpikes));
    }

    /// <summary>
    /// Returns a short label of the form "+89 %" / "-92 %" / "+4.3×" pulled from the
    /// existing <see cref="Anomaly.ComparisonText"/> head or computed from observed vs
    /// baseline. Empty string when neither is available — the header hides the chip.
    /// </summary>
    private static string ExtractDeltaLabel(Anomaly a)
    {
        // Only a leading signed number followed by % or × counts as a delta head. Whitespace is
        // allowed around the sign and the number, so "+ 4.3 ×" matches and the whitespace is
        // removed below to give "+4.3×".
        var match = Regex.Match(a.ComparisonText ?? string.Empty, @"^\s*([+\-]\s*\d+(?:\.\d+)?\s*[%×])");
        if (match.Success)
        {
            return Regex.Replace(match.Groups[1].Value, @"\s+", string.Empty);
        }

        // Free-tier fallback: compute delta from observed/baseline.
        if (a.BaselineValue is { } baseline && baseline > 0)
        {
            // deltaPct is a fraction of the baseline, not a ratio of observed to baseline. With
            // observed 150 and baseline 100 it is 0.5, giving "+50%". With observed 8 and baseline
            // 100 it is -0.92, giving "-92%"; the minus sign comes from ToString, which is why
            // only the positive branch adds a sign.
            var deltaPct = (a.ObservedValue - baseline) / baseline;
            var absDelta = Math.Abs(deltaPct);
            // From a delta of 10 (1000 % above baseline) the chip switches to a multiplier of the
            // delta itself. Observed 1200 against baseline 100 gives a delta of 11, so the chip
            // reads "+11×", not "12×".
            if (absDelta >= 10)
            {
                return (deltaPct >= 0 ? "+" : "-") + Math.Round(absDelta).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "×";
            }
            var whole = (int)Math.Round(deltaPct * 100);
            return (whole >= 0 ? "+" : string.Empty) + whole.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips the leading delta chip ("+89 %", "-3.4×") from the comparison text so the
    /// alert body doesn't restate the same number that's already shown in the chip.
    /// </summary>
    private static string StripDeltaPrefix(string message)
    {
        if (string.IsNullOrEmpty(message)) return message;
        return Regex.Replace(message, @"^\s*[+\-]\s*\d+(?:\.\d+)?\s*[%×]\s*", string.Empty);
    }

    private static string BuildInlineTitle(Anomaly a)
    {
        var section = a.Metric switch
        {
            AnomalyMetric.Cpu => "CPU",
            AnomalyMetric.MemoryAvg => "RAM",
            AnomalyMetric.MemoryPeak => "RAM",
            AnomalyMetric.DiskRead => "Disk read",
            AnomalyMetric.DiskWrite => "Disk write",
            AnomalyMetric.NetworkSent => "Upload",
            AnomalyMetric.NetworkReceived => "Download",
            AnomalyMetric.LaunchDuration => "Launch",
            AnomalyMetric.LaunchPeakMemory => "Launch RAM",
            AnomalyMetric.LaunchPeakCpu => "Launch CPU",
            _ => "Metric"
        };

        return a.Kind switch
        {
            AnomalyKind.Spike => $"{section} spike",
            AnomalyKind.Drift => $"{section} drift",
            AnomalyKind.Regression => $"Regression · {section}",
            AnomalyKind.LaunchAnomaly => $"Launch anomaly · {section}",
            _ => section
        };
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsCpuTabSelected));
        OnPropertyChanged(nameof(IsRamTabSelected));
        OnPropertyChanged(nameof(IsNetworkTabSelected));
        OnPropertyChanged(nameof(IsDiskTabSelected));
        OnPropertyChanged(nameof(IsGpuTabSelected));
        OnPropertyChanged(nameof(IsProcessesTabSelected));
        OnPropertyChanged(nameof(IsOutputTabSelected));
    }

    partial void OnShowPrivateMemoryChanged(bool value)
    {
        OnPropertyChanged(nameof(ActiveMemoryStats));
        OnPropertyChanged(nameof(MemoryModeLabel));
    }

    partial void OnGpuAdapterNameChanged(string? value)
    {
        OnPropertyChanged(nameof(HasGpuAdapterName));
    }

    partial void OnGitBranchChanged(string value)
    {
        OnPropertyChanged(nameof(HasGitBranch));
    }

    partial void OnIsMonitoringChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowStartButton));
    }

    partial void OnHasSessionChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    partial void OnExpandedHardwareCardChanged(HardwareCard value)
    {
        OnPropertyChanged(nameof(IsHardwareLayoutDefault));
        OnPropertyChanged(nameof(IsCpuExpanded));
        OnPropertyChanged(nameof(IsMemoryExpanded));
        OnPropertyChanged(nameof(IsDiskExpanded));
        OnPropertyChanged(nameof(IsProcessesExpanded));
        OnPropertyChanged(nameof(IsOutputExpanded));
    }

    partial void OnExpandedNetworkCardChanged(NetworkCard value)
    {
        OnPropertyChanged(nameof(IsNetworkLayoutDefault));
        OnPropertyChanged(nameof(IsThroughputExpanded));
        OnPropertyChanged(nameof(IsConnectionsExpanded));
    }

    partial void OnConnectionFilterChanged(string value)
    {
        RebuildConnectionView();
    }

    partial void OnShowListeningConnectionsChanged(bool value)
    {
        RebuildConnectionView();
    }

    public async ValueTask DisposeAsync()
    {
        _sessions.SessionExited -= OnSessionExited;
        _sessions.SessionStarted -= OnSessionStarted;
        _sampleSubscription?.Dispose();
        _sampleSubscription = null;
        _gitCts?.Cancel();
        _gitCts?.Dispose();
        _gitCts = null;
        await Terminal.DisposeAsync().ConfigureAwait(false);
    }
}
