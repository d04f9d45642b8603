/*
 * Loads one stored session into the Session Summary page and turns it into display state. Load
 * cancels any load in flight, clears the section flags and collections, then starts LoadAsync.
 * LoadAsync fetches the project and its sessions, then the session's intervals and anomalies, and
 * applies them in turn: header and aggregate labels, intra-session series with spike marks, the
 * paged anomaly list, mean gaps between spikes, the comparison against the project's health, and
 * last the overlay against earlier runs. The token is checked after each await, so a load replaced
 * by a newer Load returns without writing further. A tier change from the feature gate re-raises
 * the Pro-dependent flags through the UI dispatcher.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// The services of the Session Summary page, its <see cref="Load"/> (from the Monitor and history
/// pages) and the loading of the session, its intervals, anomalies, baseline and comparison.
/// </summary>
public sealed partial class SessionDetailPageViewModel : ViewModelBase
{
    /// <summary>
    /// Anomalies per list page; 23 anomalies make ceil(23 / 10) = 3 pages.
    /// </summary>
    private const int AnomalyPageSize = 10;
    /// <summary>
    /// At most this many earlier runs, newest first, feed the overlay median.
    /// </summary>
    private const int OverlayPriorCount = 10;

    private readonly ISessionStore _sessions;
    private readonly ISessionIntervalStore _intervals;
    private readonly IAnomalyStore _anomalies;
    private readonly IProjectBaselineService _baselines;
    private readonly IProjectStore _projects;
    private readonly IFeatureGate _gate;
    private readonly INavigationService _navigation;
    private readonly UiThreadDispatcher _ui;

    /// <summary>
    /// Token source of the load in flight; Load cancels it before replacing it, which is how an
    /// older LoadAsync notices it was superseded.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Every anomaly of the current session, unfiltered; UpdateVisibleAnomalyPage filters and pages
    /// from it, and ResetState empties it before each load.
    /// </summary>
    private IReadOnlyList<Anomaly> _allAnomalies = Array.Empty<Anomaly>();

    public SessionDetailPageViewModel(
        ISessionStore sessions,
        ISessionIntervalStore intervals,
        IAnomalyStore anomalies,
        IProjectBaselineService baselines,
        IProjectStore projects,
        IFeatureGate gate,
        INavigationService navigation,
        UiThreadDispatcher ui)
    {
        _sessions = sessions;
        _intervals = intervals;
        _anomalies = anomalies;
        _baselines = baselines;
        _projects = projects;
        _gate = gate;
        _navigation = navigation;
        _ui = ui;

        // Writing the backing fields directly sets the starting values without raising change
        // notifications.
        _branchLabel = string.Empty;
        _commitLabel = string.Empty;
        _commitSubject = string.Empty;
        _branchColorBrush = Brushes.Transparent;
        _branchSoftColorBrush = Brushes.Transparent;
        _commitColorBrush = Brushes.Transparent;
        _commitSoftColorBrush = Brushes.Transparent;
        _comparisonStatusIconValue = "fa-solid fa-circle-info";
        _comparisonFirstRunSummary = string.Empty;
        // The six delta cards that follow start neutral: a dash, a minus icon, the muted brush key
        // and no detail, the look each card has before ApplyComparison scores a run.
        _comparisonWindowLabel = string.Empty;
        (_comparisonCpuDeltaText, _comparisonCpuDeltaIcon, _comparisonCpuDeltaBrushKey, _comparisonCpuDeltaDetail) = ("—", "fa-solid fa-minus", "TextMutedBrush", string.Empty);
        (_comparisonRamDeltaText, _comparisonRamDeltaIcon, _comparisonRamDeltaBrushKey, _comparisonRamDeltaDetail) = ("—", "fa-solid fa-minus", "TextMutedBrush", string.Empty);
        (_comparisonNetworkDeltaText, _comparisonNetworkDeltaIcon, _comparisonNetworkDeltaBrushKey, _comparisonNetworkDeltaDetail) = ("—", "fa-solid fa-minus", "TextMutedBrush", string.Empty);
        (_comparisonDiskDeltaText, _comparisonDiskDeltaIcon, _comparisonDiskDeltaBrushKey, _comparisonDiskDeltaDetail) = ("—", "fa-solid fa-minus", "TextMutedBrush", string.Empty);
        (_comparisonGpuDeltaText, _comparisonGpuDeltaIcon, _comparisonGpuDeltaBrushKey, _comparisonGpuDeltaDetail) = ("—", "fa-solid fa-minus", "TextMutedBrush", string.Empty);
        (_comparisonGpuUsageDeltaText, _comparisonGpuUsageDeltaIcon, _comparisonGpuUsageDeltaBrushKey, _comparisonGpuUsageDeltaDetail) = ("—", "fa-solid fa-minus", "TextMutedBrush", string.Empty);
        _falsePositiveLabel = string.Empty;
        _falsePositiveIcon = "fa-solid fa-flag";
        _rollupDetail = string.Empty;
        _regressionLoadLabel = string.Empty;
        _comparisonOverlayHeaderLabel = string.Empty;
        _warmUpValueLabel = _warmUpSubLine = string.Empty;
        // The warm-up card starts with the success brushes and the fire icon.
        _warmUpBrushKey = "SemSuccessBrush";
        _warmUpSoftBrushKey = "SemSuccessSoftBrush";
        _warmUpIconValue = "fa-solid fa-fire";
        _memoryGrowthValueLabel = _memoryGrowthSubLine = _memoryGrowthStatusLabel = string.Empty;

        // A tier change locks or unlocks the Pro sections.
        _gate.Changed += (_, _) => _ui.Post(() =>
        {
            // IsPro reads the gate on every get, so raising the notifications is all a tier change
            // needs; the two compared-tab flags derive from it.
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(IsComparedRealContentVisible));
            OnPropertyChanged(nameof(IsComparedLockedVisible));
        });
    }

    // ---- Header ----

    [ObservableProperty]
    private string _projectName = string.Empty;

    [ObservableProperty]
    private string _sessionTitle = string.Empty;

    [ObservableProperty]
    private string _sessionSubtitle = string.Empty;

    [ObservableProperty]
    private string _outcomeLabel = string.Empty;

    [ObservableProperty]
    private bool _isSessionMissing;

    // ---- Flags the parts name ----

    /// <summary>The Pro sections (spike intervals, the compared tab) show their real content.</summary>
    public bool IsPro => _gate.CanSeeRegressionVerdict;

    /// <summary>
    /// False both for an empty label and for the dash ApplySession stores when the aggregates name
    /// no adapter.
    /// </summary>
    public bool HasGpuAdapter => !string.IsNullOrEmpty(GpuAdapterLabel) && GpuAdapterLabel != "—";

    public bool HasAnomalyBanner => HasMemoryGrowth || HasWarmUpAlert;

    /// <summary>
    /// Tab indices: 0 session averages, 1 current, 2 compared.
    /// </summary>
    public bool IsSessionAvgTabSelected => SelectedTabIndex == 0;
    public bool IsCurrentTabSelected => SelectedTabIndex == 1;
    public bool IsComparedTabSelected => SelectedTabIndex == 2;
    public bool IsCurrentTabContentVisible => IsCurrentTabSelected;
    /// <summary>
    /// On the compared tab exactly one of these two is true: the real content for Pro, the locked
    /// view otherwise.
    /// </summary>
    public bool IsComparedRealContentVisible => IsComparedTabSelected && IsPro;
    public bool IsComparedLockedVisible => IsComparedTabSelected && !IsPro;

    /// <summary>The delta grid shows only for a scored comparison.</summary>
    public bool IsComparisonGridVisible => HasComparison && !IsComparisonCollecting && !IsComparisonUnavailable && !IsComparisonFirstRun;

    /// <summary>
    /// Intra-session chart tabs: 0 CPU, 1 RAM, 2 network, 3 cores, 4 GPU; the overlay tabs below
    /// use the same order.
    /// </summary>
    public bool IsIntraCpuSelected => SelectedIntraTabIndex == 0;
    public bool IsIntraRamSelected => SelectedIntraTabIndex == 1;
    public bool IsIntraNetSelected => SelectedIntraTabIndex == 2;
    public bool IsIntraCoresSelected => SelectedIntraTabIndex == 3;
    public bool IsIntraGpuSelected => SelectedIntraTabIndex == 4;

    public bool IsComparisonOverlayCpuSelected => SelectedComparisonOverlayTabIndex == 0;
    public bool IsComparisonOverlayRamSelected => SelectedComparisonOverlayTabIndex == 1;
    public bool IsComparisonOverlayNetSelected => SelectedComparisonOverlayTabIndex == 2;
    public bool IsComparisonOverlayCoresSelected => SelectedComparisonOverlayTabIndex == 3;
    public bool IsComparisonOverlayGpuSelected => SelectedComparisonOverlayTabIndex == 4;

    /// <summary>
    /// The GPU card of the averages grid: beside CPU and RAM when the launch card is absent, on the
    /// second row when the launch card takes the third column.
    /// </summary>
    public int GpuCardRow => HasLaunchData ? 1 : 0;
    /// <summary>
    /// With launch data the GPU card drops to column 0 of row 1; without it, it sits in column 2 of
    /// row 0.
    /// </summary>
    public int GpuCardColumn => HasLaunchData ? 0 : 2;
    /// <summary>
    /// The margin follows the position: a top gap on the second row, a left gap when it shares the
    /// first row.
    /// </summary>
    public Thickness GpuCardMargin => HasLaunchData ? new Thickness(0, 12, 6, 0) : new Thickness(6, 0, 0, 0);

    /// <summary>
    /// The row shows when either the rollup or the regression-load gauge has data.
    /// </summary>
    public bool HasRegressionRollupRow => HasRollup || HasRegressionLoad;

    // ---- Collections ----

    public ObservableCollection<ConfidenceFactorRowViewModel> ConfidenceFactors { get; } = new();

    /// <summary>
    /// One chip list per compared metric, rebuilt from the health impacts in ApplyComparison and
    /// cleared by ResetState.
    /// </summary>
    public ObservableCollection<MetricReasonChipViewModel> CpuReasonChips { get; } = new();
    public ObservableCollection<MetricReasonChipViewModel> RamReasonChips { get; } = new();
    public ObservableCollection<MetricReasonChipViewModel> NetworkReasonChips { get; } = new();
    public ObservableCollection<MetricReasonChipViewModel> DiskReasonChips { get; } = new();
    public ObservableCollection<MetricReasonChipViewModel> GpuReasonChips { get; } = new();

    /// <summary>The anomalies of the current filter and page.</summary>
    public ObservableCollection<Anomaly> VisibleAnomalies { get; } = new();

    [ObservableProperty]
    private string _comparisonVerdictHeadline = string.Empty;

    [ObservableProperty]
    private string _comparisonVerdictDetail = string.Empty;

    // Intra-session series (one point per stored interval) and the slots that carry a spike.
    [ObservableProperty] private IReadOnlyList<double> _intraCpuValues = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _intraRamValues = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _intraNetValues = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _intraCoresValues = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _intraGpuValues = Array.Empty<double>();
    /// <summary>
    /// Slot indices from IntervalAnnotationMapper of the intervals that carry a spike, one list per
    /// metric; the cores series has no marks.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<int> _intraCpuAnnotations = Array.Empty<int>();
    [ObservableProperty] private IReadOnlyList<int> _intraRamAnnotations = Array.Empty<int>();
    [ObservableProperty] private IReadOnlyList<int> _intraNetAnnotations = Array.Empty<int>();
    [ObservableProperty] private IReadOnlyList<int> _intraGpuAnnotations = Array.Empty<int>();

    /// <summary>This run against the median of the project's earlier runs, slot by slot.</summary>
    [ObservableProperty] private SessionComparisonSeries? _comparisonOverlay;

    /// <summary>
    /// Cancels, resets and starts synchronously; the load itself runs as a discarded task.
    /// </summary>
    public void Load(Guid projectId, Guid sessionId)
    {
        // A newer Load cancels a load still running, so its results never land on this page.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        // Clearing before the first await hides the previous session's sections while the new data
        // is fetched.
        ResetState();
        // The task is not awaited; LoadAsync ends a cancellation quietly and releases the loading
        // state in its finally.
        _ = LoadAsync(projectId, sessionId, _loadCts.Token);
    }

    /// <summary>
    /// Returns the tabs, the anomaly filter and every section flag to their start, so each section
    /// stays hidden until its Apply step sets it again.
    /// </summary>
    private void ResetState()
    {
        SelectedTabIndex = 0;
        SelectedIntraTabIndex = 0;
        SelectedComparisonOverlayTabIndex = 0;
        SelectedAnomalyMetricFilter = 0;
        IsSessionMissing = false;
        _allAnomalies = Array.Empty<Anomaly>();
        VisibleAnomalies.Clear();
        HasAnomalies = false;
        HasIntraSession = false;
        HasComparison = IsComparisonCollecting = IsComparisonUnavailable = IsComparisonFirstRun = false;
        HasComparisonOverlay = false;
        ComparisonOverlay = null;
        HasRollup = HasRegressionLoad = false;
        HasConfidenceBreakdown = HasSelectionSummary = HasComparisonDurationHint = false;
        ConfidenceFactors.Clear();
        foreach (var chips in new[] { CpuReasonChips, RamReasonChips, NetworkReasonChips, DiskReasonChips, GpuReasonChips })
            chips.Clear();
    }

    private async Task LoadAsync(Guid projectId, Guid sessionId, CancellationToken ct)
    {
        // The value BeginLoad returns goes back to EndLoad in finally, so it is released on every
        // exit: return, cancellation or completion.
        var gen = BeginLoad();
        try
        {
            var project = await _projects.GetAnyAsync(projectId, ct);
            // Loads up to 5000 sessions of the project. The target must be among them or the page
            // reports it missing. The same list later picks the latest scoreable run and the
            // overlay's earlier runs.
            var sessions = await _sessions.LoadForProjectAsync(projectId, 5000, ct);
            var session = sessions.FirstOrDefault(s => s.Id == sessionId);
            // A superseded load stops here before writing any property.
            if (ct.IsCancellationRequested) return;
            ProjectName = project?.Name ?? string.Empty;
            // For a missing session only the project name and the missing flag are set; every
            // other section stays as ResetState left it.
            if (session is null)
            {
                IsSessionMissing = true;
                return;
            }

            var intervals = await _intervals.LoadForSessionAsync(sessionId, ct);
            var anomalies = await _anomalies.LoadForSessionAsync(sessionId, ct);
            if (ct.IsCancellationRequested) return;

            // Order matters here. ApplySession sets HasGpu, which LoadOverlayAsync reads.
            // ApplyAnomalies sets HasAnomalies before its page update picks the empty text.
            ApplySession(session);
            ApplyIntervals(session, intervals, anomalies);
            ApplyAnomalies(anomalies);
            ApplySpikeIntervals(anomalies);

            // The window size comes from the gate; both GPU flags take the project's IncludeGpu,
            // false when the project was not found.
            var summary = await _baselines.GetSummaryAsync(
                projectId, _gate.BaselineWindowSize, project?.IncludeGpu ?? false, project?.IncludeGpu ?? false, ct);
            if (ct.IsCancellationRequested) return;
            // A null summary passes a null health, which ApplyComparison shows as unavailable.
            ApplyComparison(session, sessions, summary?.Health);

            // The overlay comes last and checks the token again after its own load.
            await LoadOverlayAsync(session, sessions, intervals, ct);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            EndLoad(gen);
        }
    }

    private void ApplySession(PersistedSession session)
    {
        // The start in local time, used for the fallback title and the subtitle.
        var started = session.StartedAt.ToLocalTime();
        // Without a display name the title is the start as month, day, hour and minute in the
        // current culture.
        SessionTitle = string.IsNullOrWhiteSpace(session.DisplayName)
            ? started.ToString("MMM d · HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : session.DisplayName!;
        // The subtitle is the start in the culture's full date and short time pattern ("f"), plus
        // the duration from FormatDuration, which gets a null end for a running session.
        SessionSubtitle = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionDetail_SubtitleFmt"),
            started.ToString("f", System.Globalization.CultureInfo.CurrentCulture),
            FormatDuration(session.StartedAt, session.ExitedAt));
        // The first match wins. No exit time means running, and a manual stop counts as stopped
        // whatever the exit code. Exit code 0 or none is a normal exit, and any other code, say 1,
        // is failed.
        OutcomeLabel = session.ExitedAt is null ? Loc.Get("SessionDetail_Outcome_Running")
            : session.WasManuallyStopped ? Loc.Get("SessionDetail_Outcome_Stopped")
            : session.ExitCode is 0 or null ? Loc.Get("SessionDetail_Outcome_Exited")
            : Loc.Get("SessionDetail_Outcome_Failed");
        // The tooltip shows any recorded exit code, 0 included, and is null without one.
        OutcomeTooltip = session.ExitCode is { } code
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("SessionDetail_ExitCodeFmt"), code)
            : null;

        BranchLabel = session.GitBranch ?? string.Empty;
        HasBranch = !string.IsNullOrEmpty(session.GitBranch);
        // Hashes longer than seven characters show their first seven; a shorter one shows whole
        // and a null one as empty.
        CommitLabel = session.GitCommit is { Length: > 7 } sha ? sha[..7] : session.GitCommit ?? string.Empty;
        CommitSubject = session.GitCommitSubject ?? string.Empty;
        HasCommit = !string.IsNullOrEmpty(session.GitCommit);
        IsTargetExcludedFromHealth = session.ExcludedFromHealth;

        // With no aggregates, every formatter below receives null.
        var a = session.Aggregates;
        AvgCpuLabel = FormatCpu(a?.AvgCpuPercent);
        PeakCpuLabel = FormatCpu(a?.PeakCpuPercent);
        P95CpuLabel = FormatCpu(a?.P95CpuPercent);
        AvgRamLabel = FormatBytes(a?.AvgMemoryBytes);
        PeakRamLabel = FormatBytes(a?.PeakMemoryBytes);
        // The stored aggregates carry no private working set; the cards hide its line.
        HasPrivateRam = false;
        AvgPrivateRamLabel = PeakPrivateRamLabel = "—";
        TotalNetSentLabel = FormatBytes(a?.TotalNetSentBytes);
        TotalNetRecvLabel = FormatBytes(a?.TotalNetReceivedBytes);
        PeakNetSentLabel = FormatBytesPerSec(a?.PeakNetSentBps);
        PeakNetRecvLabel = FormatBytesPerSec(a?.PeakNetReceivedBps);
        TotalDiskReadLabel = FormatBytes(a?.TotalDiskReadBytes);
        TotalDiskWriteLabel = FormatBytes(a?.TotalDiskWriteBytes);
        // Time-to-ready is preferred over launch duration. HasLaunchData needs a positive value
        // and moves the GPU card, while a stored 0 still gets a formatted label.
        var launchMs = a?.LaunchTimeToReadyMs ?? a?.LaunchDurationMs;
        HasLaunchData = launchMs is > 0;
        LaunchDurationLabel = launchMs is { } ms ? FormatDurationMs(ms) : "—";

        // The GPU section shows when either a usage or a dedicated VRAM average exists; each card
        // then shows only for its own value.
        HasGpu = a?.AvgGpuPercent is not null || a?.AvgGpuDedicatedVramBytes is not null;
        ShowGpuUsageCard = a?.AvgGpuPercent is not null;
        ShowGpuVramCard = a?.AvgGpuDedicatedVramBytes is not null;
        AvgGpuLabel = FormatCpu(a?.AvgGpuPercent);
        PeakGpuLabel = FormatCpu(a?.PeakGpuPercent);
        AvgGpuDedVramLabel = FormatBytes(a?.AvgGpuDedicatedVramBytes);
        PeakGpuDedVramLabel = FormatBytes(a?.PeakGpuDedicatedVramBytes);
        AvgGpuSharedVramLabel = FormatBytes(a?.AvgGpuSharedVramBytes);
        PeakGpuSharedVramLabel = FormatBytes(a?.PeakGpuSharedVramBytes);
        // The dash matches the placeholder HasGpuAdapter treats as no adapter.
        GpuAdapterLabel = a?.GpuAdapterName ?? "—";
    }

    private void ApplyIntervals(PersistedSession session, IReadOnlyList<SessionIntervalSnapshot> intervals, IReadOnlyList<Anomaly> anomalies)
    {
        // The charts need at least two intervals; with fewer the section stays hidden.
        HasIntraSession = intervals.Count >= 2;
        if (!HasIntraSession) return;

        // One point per interval, with a missing value plotted as 0. RAM is in MiB, so 524,288,000
        // bytes gives 500. Network is sent plus received in KiB/s, so 1,536 + 512 B/s gives 2.
        IntraCpuValues = intervals.Select(i => i.AvgCpuPercent ?? 0).ToList();
        IntraRamValues = intervals.Select(i => (i.AvgMemoryBytes ?? 0) / (1024.0 * 1024.0)).ToList();
        IntraNetValues = intervals.Select(i => ((i.AvgNetSentBps ?? 0) + (i.AvgNetReceivedBps ?? 0)) / 1024.0).ToList();
        IntraCoresValues = intervals.Select(i => i.AvgCpuCoresUsed ?? 0).ToList();
        IntraGpuValues = intervals.Select(i => i.AvgGpuPercent ?? 0).ToList();

        // The first interval's width is used for every slot: the annotations, the header and the
        // end time.
        var width = intervals[0].IntervalSeconds;
        // The mapper gets the anomalies, the first interval's start, the width and the slot count,
        // and returns per-metric slot lists for four of the series.
        var marks = IntervalAnnotationMapper.Map(anomalies, intervals[0].IntervalStart, width, intervals.Count);
        IntraCpuAnnotations = marks.Cpu;
        IntraRamAnnotations = marks.Ram;
        IntraNetAnnotations = marks.Net;
        IntraGpuAnnotations = marks.Gpu;

        // The header is built from the interval count and the width through FormatIntervalSeconds.
        IntraSessionHeaderLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionDetail_IntraHeaderFmt"),
            intervals.Count,
            FormatIntervalSeconds(width));
        var start = intervals[0].IntervalStart.ToLocalTime();
        // The axis ends where the last interval ends. 30 intervals of 60 s starting at 14:00 give
        // a last start of 14:29, an end of 14:30 and a middle label of 14:15.
        var end = intervals[^1].IntervalStart.AddSeconds(width).ToLocalTime();
        IntraSessionStartLabel = start.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        IntraSessionMidLabel = (start + (end - start) / 2).ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        IntraSessionEndLabel = end.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void ApplyAnomalies(IReadOnlyList<Anomaly> anomalies)
    {
        _allAnomalies = anomalies;
        HasAnomalies = anomalies.Count > 0;
        // A new set of anomalies always starts on the first page.
        AnomaliesPageIndex = 0;
        UpdateVisibleAnomalyPage();
    }

    /// <summary>Filter index 0 is every metric; then CPU, memory, network, disk and GPU.</summary>
    private static int FilterGroupOf(AnomalyMetric metric) => metric switch
    {
        AnomalyMetric.Cpu or AnomalyMetric.LaunchPeakCpu or AnomalyMetric.LaunchDuration => 1,
        AnomalyMetric.MemoryAvg or AnomalyMetric.MemoryPeak or AnomalyMetric.LaunchPeakMemory => 2,
        AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived => 3,
        AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite => 4,
        _ => 5,
    };

    /// <summary>
    /// Shows one page of the filtered anomalies. A page outside the range is clamped, so the
    /// previous/next commands at either end stay on the first or last page.
    /// </summary>
    private void UpdateVisibleAnomalyPage(int? page = null)
    {
        // Filter 0 uses the whole list. Any other filter keeps anomalies whose FilterGroupOf
        // matches, so GPU and any unlisted metric fall under 5.
        var filtered = SelectedAnomalyMetricFilter == 0
            ? _allAnomalies
            : _allAnomalies.Where(a => FilterGroupOf(a.Metric) == SelectedAnomalyMetricFilter).ToList();

        // There is at least one page even when the list is empty, which keeps the clamp's upper
        // bound at 0 rather than -1.
        AnomaliesPageCount = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)AnomalyPageSize));
        // A requested page is clamped into range: asking for index 5 with 3 pages gives index 2.
        AnomaliesPageIndex = Math.Clamp(page ?? AnomaliesPageIndex, 0, AnomaliesPageCount - 1);

        VisibleAnomalies.Clear();
        // Index 2 skips 20 and takes the next 10; with 23 anomalies that is the last 3.
        foreach (var anomaly in filtered.Skip(AnomaliesPageIndex * AnomalyPageSize).Take(AnomalyPageSize))
            VisibleAnomalies.Add(anomaly);

        HasVisibleAnomalies = VisibleAnomalies.Count > 0;
        // The empty text tells a session that has anomalies, none in this filter, apart from one
        // with none at all.
        AnomaliesEmptyText = HasAnomalies ? Loc.Get("SessionDetail_NoAnomaliesForFilter") : Loc.Get("SessionDetail_NoAnomalies");
        HasMultipleAnomalyPages = AnomaliesPageCount > 1;
        CanGoPreviousAnomalyPage = AnomaliesPageIndex > 0;
        CanGoNextAnomalyPage = AnomaliesPageIndex < AnomaliesPageCount - 1;
        // The label is one-based: index 2 of 3 pages reads as page 3 of 3.
        AnomaliesPageLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionComparison_PageFmt"),
            AnomaliesPageIndex + 1,
            AnomaliesPageCount);
    }

    private void ApplySpikeIntervals(IReadOnlyList<Anomaly> anomalies)
    {
        // Mean gap between consecutive spikes of one resource; null with fewer than two spikes.
        (double? Avg, int Count) Gaps(int group)
        {
            // Spikes at 0 s, 30 s and 90 s give (90 - 0) / 2 = 45 s, the first-to-last span over
            // the number of gaps.
            var times = anomalies.Where(a => FilterGroupOf(a.Metric) == group).Select(a => a.CapturedAt).OrderBy(t => t).ToList();
            double? avg = times.Count >= 2 ? (times[^1] - times[0]).TotalSeconds / (times.Count - 1) : null;
            return (avg, times.Count);
        }

        // The groups match FilterGroupOf: CPU 1, memory 2, network 3, GPU and other metrics 5;
        // disk spikes get no interval.
        var cpu = Gaps(1);
        var ram = Gaps(2);
        var net = Gaps(3);
        var gpu = Gaps(5);
        var spikes = new SpikeIntervals(cpu.Avg, ram.Avg, net.Avg, cpu.Count, ram.Count, net.Count, gpu.Avg, gpu.Count);

        CpuSpikeCount = spikes.CpuSpikeCount;
        RamSpikeCount = spikes.MemorySpikeCount;
        NetworkSpikeCount = spikes.NetworkSpikeCount;
        GpuSpikeCount = spikes.GpuSpikeCount;
        // Each label is built by SpikeIntervalLabel from its spike count and mean gap.
        CpuSpikeIntervalLabel = SpikeIntervalLabel(spikes.CpuSpikeCount, spikes.CpuAvgSeconds);
        RamSpikeIntervalLabel = SpikeIntervalLabel(spikes.MemorySpikeCount, spikes.MemoryAvgSeconds);
        NetworkSpikeIntervalLabel = SpikeIntervalLabel(spikes.NetworkSpikeCount, spikes.NetworkAvgSeconds);
        GpuSpikeIntervalLabel = SpikeIntervalLabel(spikes.GpuSpikeCount, spikes.GpuAvgSeconds);
    }

    /// <summary>
    /// The project's health is the verdict of its latest scoreable run, so it is this session's
    /// comparison only when this session is that run.
    /// </summary>
    private void ApplyComparison(PersistedSession session, IReadOnlyList<PersistedSession> sessions, ProjectHealth? h)
    {
        // The newest loaded run that is not excluded from health and that
        // RegressionImpactCalculator can score.
        var latest = sessions
            .Where(s => !s.ExcludedFromHealth && RegressionImpactCalculator.IsScoreable(s))
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefault();

        // Once a session is found the comparison area always shows, in one of its states.
        HasComparison = true;
        // The comparison is unavailable when there is no health or this session is not that latest
        // run. The message is the general one when there is no scoreable run or no health, and the
        // latest-only one otherwise.
        if (h is null || latest?.Id != session.Id)
        {
            IsComparisonUnavailable = true;
            ApplyStatus(ProjectHealthStatus.Unavailable, latest is null || h is null
                ? "ProjectBaseline_HealthSummary_Unavailable"
                : "SessionDetail_ComparisonLatestOnly");
            return;
        }

        // At most one of these three is true, set from the health status; Baseline is the
        // first-run state.
        IsComparisonCollecting = h.Status == ProjectHealthStatus.Collecting;
        IsComparisonUnavailable = h.Status == ProjectHealthStatus.Unavailable;
        IsComparisonFirstRun = h.Status == ProjectHealthStatus.Baseline;
        // ApplyStatus labels Baseline like Collecting; the first-run summary below adds its own
        // text.
        ApplyStatus(h.Status, h.SummaryKey);
        if (IsComparisonFirstRun)
            ComparisonFirstRunSummary = Loc.Get("ProjectBaseline_HealthSummary_Baseline");
        // The delta grid and everything after it are filled only for a scored status, not for
        // Collecting, Unavailable or Baseline.
        if (!IsComparisonGridVisible) return;

        ComparisonWindowLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Loc.Get("SessionDetail_ComparisonWindowFmt"), h.WindowCount);

        // Each card passes its metric, delta percent, baseline and latest value to
        // ApplySmartDelta. The four out values go to that card's text, icon, brush key and detail.
        ApplySmartDelta(AnomalyMetric.Cpu, h.CpuDeltaPercent, h.BaselineCpuPercent, h.LatestCpuPercent,
            out var t, out var i, out var b, out var d);
        (ComparisonCpuDeltaText, ComparisonCpuDeltaIcon, ComparisonCpuDeltaBrushKey, ComparisonCpuDeltaDetail) = (t, i, b, d);
        ApplySmartDelta(AnomalyMetric.MemoryAvg, h.MemoryDeltaPercent, h.BaselineMemoryBytes, h.LatestMemoryBytes,
            out t, out i, out b, out d);
        (ComparisonRamDeltaText, ComparisonRamDeltaIcon, ComparisonRamDeltaBrushKey, ComparisonRamDeltaDetail) = (t, i, b, d);
        ApplySmartDelta(AnomalyMetric.NetworkSent, h.NetworkDeltaPercent, h.BaselineNetworkBytesPerSec, h.LatestNetworkBytesPerSec,
            out t, out i, out b, out d);
        (ComparisonNetworkDeltaText, ComparisonNetworkDeltaIcon, ComparisonNetworkDeltaBrushKey, ComparisonNetworkDeltaDetail) = (t, i, b, d);
        ApplySmartDelta(AnomalyMetric.DiskRead, h.DiskDeltaPercent, h.BaselineDiskBytesPerSec, h.LatestDiskBytesPerSec,
            out t, out i, out b, out d);
        (ComparisonDiskDeltaText, ComparisonDiskDeltaIcon, ComparisonDiskDeltaBrushKey, ComparisonDiskDeltaDetail) = (t, i, b, d);
        ApplySmartDelta(AnomalyMetric.GpuDedicatedVram, h.VramDeltaPercent, h.BaselineVramBytes, h.LatestVramBytes,
            out t, out i, out b, out d);
        (ComparisonGpuDeltaText, ComparisonGpuDeltaIcon, ComparisonGpuDeltaBrushKey, ComparisonGpuDeltaDetail) = (t, i, b, d);
        // The GPU usage card uses the GpuPercent metric with the health's VRAM usage fields.
        ApplySmartDelta(AnomalyMetric.GpuPercent, h.VramUsageDeltaPercent, h.BaselineVramUsagePercent, h.LatestVramUsagePercent,
            out t, out i, out b, out d);
        (ComparisonGpuUsageDeltaText, ComparisonGpuUsageDeltaIcon, ComparisonGpuUsageDeltaBrushKey, ComparisonGpuUsageDeltaDetail) = (t, i, b, d);

        // Each chip list takes the impacts of one metric; network, disk and GPU are keyed by
        // NetworkSent, DiskRead and GpuDedicatedVram.
        RebuildReasonChips(CpuReasonChips, h.Impacts, AnomalyMetric.Cpu);
        RebuildReasonChips(RamReasonChips, h.Impacts, AnomalyMetric.MemoryAvg);
        RebuildReasonChips(NetworkReasonChips, h.Impacts, AnomalyMetric.NetworkSent);
        RebuildReasonChips(DiskReasonChips, h.Impacts, AnomalyMetric.DiskRead);
        RebuildReasonChips(GpuReasonChips, h.Impacts, AnomalyMetric.GpuDedicatedVram);

        if (h.Impacts.Count > 0)
        {
            // The verdict lines come from the impact with the highest WeightedImpact, and its
            // signed delta percent becomes the worst-impact label.
            var worst = h.Impacts.MaxBy(x => x.WeightedImpact)!;
            (ComparisonVerdictHeadline, ComparisonVerdictDetail) = BuildVerdictLines(worst);
            ComparisonWorstImpactLabel = FormatSignedPercent(worst.DeltaPercent);
            ComparisonWorstImpactDetail = ComparisonVerdictHeadline;
        }

        // The confidence colours and icon depend on the level and on the report's overall score,
        // null when there is no report.
        var (brush, soft, icon) = ConfidenceBrushes(h.Confidence, h.ConfidenceReport?.OverallScore);
        (ComparisonConfidenceBrushKey, ComparisonConfidenceSoftBrushKey, ComparisonConfidenceIconValue) = (brush, soft, icon);
        // Any level other than High or Medium is labelled Low.
        ComparisonConfidenceLabel = Loc.Get(h.Confidence switch
        {
            ProjectHealthConfidence.High => "ProjectBaseline_Confidence_High",
            ProjectHealthConfidence.Medium => "ProjectBaseline_Confidence_Medium",
            _ => "ProjectBaseline_Confidence_Low",
        });
        // The sample-size label joins that confidence label with the window count.
        ComparisonSampleSizeLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Loc.Get("SessionComparison_ConfidenceFmt"), ComparisonConfidenceLabel, h.WindowCount);
        IsComparisonLowConfidence = h.Confidence == ProjectHealthConfidence.Low;

        // These builders run after the status and the deltas are set, and each reads the same
        // health.
        BuildRollup(h);
        BuildRegressionLoadGauge(h);
        BuildSelectionSummary(h);
        BuildConfidenceBreakdown(h);
        BuildDurationSpreadHint(h);
    }

    private void ApplyStatus(ProjectHealthStatus status, string summaryKey)
    {
        // Collecting and Baseline share one label. Any status not listed, Unavailable included,
        // gets the unavailable label, the muted brush and an info icon.
        ComparisonStatusLabel = Loc.Get(status switch
        {
            ProjectHealthStatus.Regression => "ProjectBaseline_HealthStatus_Regression",
            ProjectHealthStatus.Watch => "ProjectBaseline_HealthStatus_Watch",
            ProjectHealthStatus.Stable => "ProjectBaseline_HealthStatus_Stable",
            ProjectHealthStatus.Collecting or ProjectHealthStatus.Baseline => "ProjectBaseline_HealthStatus_Collecting",
            _ => "ProjectBaseline_HealthStatus_Unavailable",
        });
        // The summary text comes from the caller's key: the health's own key, or one of the two
        // unavailable keys.
        ComparisonStatusSummary = Loc.Get(summaryKey);
        (ComparisonStatusBrushKey, ComparisonStatusSoftBrushKey, ComparisonStatusIconValue) = status switch
        {
            ProjectHealthStatus.Regression => ("ErrorBrush", "ErrorSoftBrush", "fa-solid fa-circle-xmark"),
            ProjectHealthStatus.Watch => ("WarningBrush", "WarningSoftBrush", "fa-solid fa-triangle-exclamation"),
            ProjectHealthStatus.Stable => ("SuccessBrush", "SuccessSoftBrush", "fa-solid fa-circle-check"),
            _ => ("TextMutedBrush", "InputBackgroundBrush", "fa-solid fa-circle-info"),
        };
    }

    /// <summary>
    /// Builds the overlay: this run's intervals against the slot-by-slot median of up to ten
    /// earlier runs of the project (excluded runs left out).
    /// </summary>
    private async Task LoadOverlayAsync(
        PersistedSession session, IReadOnlyList<PersistedSession> sessions,
        IReadOnlyList<SessionIntervalSnapshot> target, CancellationToken ct)
    {
        // The same two-interval minimum as the intra-session charts.
        if (target.Count < 2) return;
        // Earlier runs are other sessions, not excluded from health, that started strictly before
        // this one, taken newest first, at most ten.
        var priorIds = sessions
            .Where(s => s.Id != session.Id && !s.ExcludedFromHealth && s.StartedAt < session.StartedAt)
            .OrderByDescending(s => s.StartedAt)
            .Take(OverlayPriorCount)
            .Select(s => s.Id)
            .ToList();
        // With no earlier run there is no overlay, and HasComparisonOverlay stays false.
        if (priorIds.Count == 0) return;

        // One load covers all earlier runs. They are grouped by session and sorted by start, so a
        // run's list index is its slot number.
        var priorIntervals = await _intervals.LoadForSessionsAsync(priorIds, ct);
        if (ct.IsCancellationRequested) return;
        var priors = priorIntervals.GroupBy(i => i.SessionId).Select(g => g.OrderBy(i => i.IntervalStart).ToList()).ToList();
        // Runs with no stored intervals drop out here, so priors.Count can be smaller than the
        // number of ids.
        if (priors.Count == 0) return;

        // Per target slot, the median is taken over the earlier runs long enough to reach it. An
        // odd count takes the middle value, an even one averages the two middle values, and none
        // gives 0. Values 10, 40, 20 give 20; values 10, 20, 30, 40 give 25.
        List<double> Median(Func<SessionIntervalSnapshot, double> pick) => Enumerable.Range(0, target.Count)
            .Select(slot => priors.Where(p => slot < p.Count).Select(p => pick(p[slot])).Order().ToList())
            .Select(v => v.Count == 0 ? 0 : v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2)
            .ToList();
        // The run's own series, one value per target interval.
        List<double> Of(Func<SessionIntervalSnapshot, double> pick) => target.Select(pick).ToList();

        // These use the same units as the intra-session charts: CPU percent, MiB of RAM, KiB/s of
        // network and cores; dedicated VRAM is also in MiB.
        Func<SessionIntervalSnapshot, double> cpu = i => i.AvgCpuPercent ?? 0;
        Func<SessionIntervalSnapshot, double> ram = i => (i.AvgMemoryBytes ?? 0) / (1024.0 * 1024.0);
        Func<SessionIntervalSnapshot, double> net = i => ((i.AvgNetSentBps ?? 0) + (i.AvgNetReceivedBps ?? 0)) / 1024.0;
        Func<SessionIntervalSnapshot, double> cores = i => i.AvgCpuCoresUsed ?? 0;
        Func<SessionIntervalSnapshot, double> vram = i => (i.AvgGpuDedicatedVramBytes ?? 0) / (1024.0 * 1024.0);

        // The width comes from the first interval, and the count is the earlier runs that had
        // intervals. The VRAM series are null unless ApplySession found GPU data.
        ComparisonOverlay = new SessionComparisonSeries(
            target[0].IntervalSeconds, priors.Count,
            Of(cpu), Median(cpu), Of(ram), Median(ram), Of(net), Median(net), Of(cores), Median(cores),
            HasGpu ? Of(vram) : null, HasGpu ? Median(vram) : null);
        // The header states how many earlier runs went into the median.
        ComparisonOverlayHeaderLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Loc.Get("SessionDetail_OverlayHeaderFmt"), priors.Count);
        HasComparisonOverlay = true;
    }
}
