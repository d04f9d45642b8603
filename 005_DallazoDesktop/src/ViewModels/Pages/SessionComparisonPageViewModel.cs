/*
 * Backs the page that compares several recorded sessions of one project. Load resets all page
 * state and starts a background fetch of the project's sessions. The fetched sessions become
 * selectable rows on the UI dispatcher, are narrowed by the search text, and are shown eight per
 * page in Sessions. Each row's selection callback enforces the free-tier cap and refreshes the
 * prompt and whether Compare is enabled. Compare sends the selected ids to the comparison service,
 * and ApplyResult and ApplyOverall turn the result into cards, chart labels, verdict strings and
 * theme brush keys. Feature-gate and language changes are handled through the UI dispatcher, and a
 * gate change reloads the current project.
 */
using System.Collections.ObjectModel;
using System.Threading;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.Views.Dialogs;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class SessionComparisonPageViewModel : ViewModelBase
{
    private readonly ISessionComparisonService _comparison;
    private readonly ISessionStore _sessionStore;
    private readonly INavigationService _navigation;
    private readonly IServiceProviderAccessor _services;
    private readonly UiThreadDispatcher _ui;
    private readonly IFeatureGate _gate;

    private Project? _project;
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Every loaded row, newest first; selection lives on these row objects, so it survives
    /// filtering and paging.
    /// </summary>
    private readonly List<ComparisonSessionRowViewModel> _allRows = new();
    /// <summary>
    /// The rows matching SearchText; Sessions holds only the current page of this list.
    /// </summary>
    private List<ComparisonSessionRowViewModel> _filtered = new();

    /// <summary>
    /// Rows per picker page; for example, 17 matching rows give ceil(17/8) = 3 pages.
    /// </summary>
    private const int PickerPageSize = 8;

    [ObservableProperty]
    private string _projectName = string.Empty;

    public ObservableCollection<ComparisonSessionRowViewModel> Sessions { get; } = new();

    [ObservableProperty]
    private int _pickerPage;

    [ObservableProperty]
    private bool _hasMultiplePickerPages;

    [ObservableProperty]
    private bool _canPrevPickerPage;

    [ObservableProperty]
    private bool _canNextPickerPage;

    [ObservableProperty]
    private bool _noSearchMatches;

    [RelayCommand]
    private void PrevPickerPage()
    {
        // Guard so the command never moves below the first page.
        if (PickerPage > 0)
        {
            PickerPage--;
            UpdatePickerPage();
        }
    }

    [RelayCommand]
    private void NextPickerPage()
    {
        // Guard so the command never moves past the last page computed by UpdatePickerPage.
        if (PickerPage < PickerPageCount - 1)
        {
            PickerPage++;
            UpdatePickerPage();
        }
    }

    /// <summary>
    /// Icon class for the expand toggle; its change notification is raised from
    /// OnIsPickerExpandedChanged.
    /// </summary>
    public string PickerChevron => IsPickerExpanded ? "fa-solid fa-chevron-up" : "fa-solid fa-chevron-down";

    [RelayCommand]
    private void TogglePicker() => IsPickerExpanded = !IsPickerExpanded;

    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// Counts only rows that are both selected and scoreable, so two selections where one is not
    /// scoreable leave Compare disabled.
    /// </summary>
    public bool CanCompare => CountSelectedScoreable() >= 2;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _pickerPageCount = 1;

    /// <summary>"Page 2 of 5" label for the picker; meaningful only when
    /// there is more than one page.</summary>
    [ObservableProperty]
    private string _pickerPageLabel = string.Empty;

    [ObservableProperty]
    private bool _isPickerExpanded = true;

    [ObservableProperty]
    private int _selectedCount;

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private string _selectionPrompt = string.Empty;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private string _resultSummary = string.Empty;

    [ObservableProperty]
    private string _droppedNote = string.Empty;

    public ObservableCollection<ComparisonMetricCardViewModel> Metrics { get; } = new();

    public ObservableCollection<ComparisonSpikeCardViewModel> Spikes { get; } = new();

    [ObservableProperty]
    private bool _hasSpikes;

    /// <summary>Chart metric picked by the user; X labels run oldest → newest.</summary>
    [ObservableProperty]
    private ComparisonMetricCardViewModel? _selectedChartMetric;

    public string ChartCaption => SelectedChartMetric?.ChartTitle ?? string.Empty;

    [ObservableProperty]
    private string _chartXStartLabel = string.Empty;

    [ObservableProperty]
    private string _chartXEndLabel = string.Empty;

    /// <summary>Page-level verdict headline + driver detail.</summary>
    [ObservableProperty]
    private string _overallHeadline = string.Empty;

    [ObservableProperty]
    private string _overallDetail = string.Empty;

    [ObservableProperty]
    private string _overallIconValue = "fa-solid fa-equals";

    [ObservableProperty]
    private string _overallBrushKey = "TextMutedBrush";

    [ObservableProperty]
    private string _overallSoftBrushKey = "InputBackgroundBrush";

    /// <summary>Status capsule label for the verdict header.</summary>
    [ObservableProperty]
    private string _overallStatusLabel = string.Empty;

    [ObservableProperty]
    private string _overallImpactLabel = string.Empty;

    [ObservableProperty]
    private string _overallImpactBrushKey = "TextMutedBrush";

    [ObservableProperty]
    private string _overallImpactSoftBrushKey = "InputBackgroundBrush";

    [ObservableProperty]
    private string _overallConfidenceLabel = string.Empty;

    [ObservableProperty]
    private string _overallConfidenceBrushKey = "TextMutedBrush";

    [ObservableProperty]
    private string _overallConfidenceSoftBrushKey = "InputBackgroundBrush";

    /// <summary>"2 regressing · 3 improving · 1 stable".</summary>
    [ObservableProperty]
    private string _overallRollupLabel = string.Empty;

    [ObservableProperty]
    private bool _regressionDetected;

    [ObservableProperty]
    private string _regressionNote = string.Empty;

    /// <summary>
    /// Selection cap used when the gate does not allow the comparison verdict.
    /// </summary>
    private const int FreeMaxCompare = 2;

    /// <summary>Maximum selectable sessions on the free tier; null when unlimited.</summary>
    private int? MaxSelectable => _gate.CanSeeComparisonVerdict ? null : FreeMaxCompare;

    public SessionComparisonPageViewModel(
        ISessionComparisonService comparison,
        ISessionStore sessionStore,
        INavigationService navigation,
        IServiceProviderAccessor services,
        UiThreadDispatcher ui,
        IFeatureGate gate)
    {
        _comparison = comparison;
        _sessionStore = sessionStore;
        _navigation = navigation;
        _services = services;
        _ui = ui;
        _gate = gate;

        // Gate changes are routed through _ui.Post so the visibility notifications and the reload
        // run via the UI dispatcher.
        _gate.Changed += (_, _) =>
        {
            _ui.Post(() =>
            {
                OnPropertyChanged(nameof(CanSeeComparisonVerdict));
                OnPropertyChanged(nameof(IsVerdictRealVisible));
                OnPropertyChanged(nameof(IsVerdictLockVisible));
                // Reloading resets the selection and any shown result, so the picker and cap
                // reflect the new gate state.
                if (_project is not null) Load(_project);
            });
        };

        // On a language change, the selection prompt is rebuilt in the new language.
        Localization.LocalizationManager.LanguageChanged += (_, _) => _ui.Post(RefreshLocalization);
    }

    public bool CanSeeComparisonVerdict => _gate.CanSeeComparisonVerdict;

    /// <summary>
    /// The real verdict and the locked teaser are mutually exclusive and both need a result; they
    /// are re-notified from OnHasResultChanged and from the gate handler.
    /// </summary>
    public bool IsVerdictRealVisible => HasResult && CanSeeComparisonVerdict;

    public bool IsVerdictLockVisible => HasResult && !CanSeeComparisonVerdict;

    /// <summary>
    /// Each search edit re-filters and jumps back to the first page.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnIsPickerExpandedChanged(bool value) => OnPropertyChanged(nameof(PickerChevron));

    partial void OnSelectedCountChanged(int value) => OnPropertyChanged(nameof(HasSelection));

    partial void OnHasResultChanged(bool value)
    {
        OnPropertyChanged(nameof(IsVerdictRealVisible));
        OnPropertyChanged(nameof(IsVerdictLockVisible));
    }

    partial void OnSelectedChartMetricChanged(ComparisonMetricCardViewModel? value) => OnPropertyChanged(nameof(ChartCaption));

    [RelayCommand]
    private void Upgrade() => _navigation.NavigateTo<LicensePageViewModel>();

    public void Load(Project project)
    {
        _project = project;
        // Cancels any fetch or comparison still running for an earlier Load, so its results cannot
        // land on this project's page.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();

        ProjectName = project.Name;
        HasResult = false;
        Metrics.Clear();
        Spikes.Clear();
        HasSpikes = false;
        SelectedChartMetric = null;
        IsPickerExpanded = true;
        DroppedNote = string.Empty;
        ResultSummary = string.Empty;
        // Setting SearchText runs ApplyFilter against the old rows; the row lists and Sessions are
        // cleared explicitly right after.
        SearchText = string.Empty;
        SelectedCount = 0;
        PickerPage = 0;
        _allRows.Clear();
        _filtered.Clear();
        Sessions.Clear();

        // Runs without awaiting; the token is tied to this Load, so the next Load or a gate-driven
        // reload cancels it.
        _ = LoadSessionsAsync(_loadCts.Token);
    }

    private async Task LoadSessionsAsync(CancellationToken ct)
    {
        if (_project is null) return;
        // The generation value from BeginLoad is handed back to EndLoad in the finally block, so
        // it runs on success, cancellation, failure or early return.
        var gen = BeginLoad();
        try
        {
            // Fetches the project's sessions, passing 5000 as the store's second argument.
            var all = await _sessionStore.LoadForProjectAsync(_project.Id, 5000, ct);
            // A newer Load may have cancelled this one during the await; its sessions are then
            // dropped.
            if (ct.IsCancellationRequested) return;

            // Sorting newest first makes the display cap below keep the most recent sessions.
            var newestFirst = all.OrderByDescending(s => s.StartedAt).ToList();

            // Free tier discovery cap: the picker surfaces at most the newest runs
            // allowed by the gate. Ordering is newest-first, so this is a simple take.
            if (_gate.UiSessionDisplayCap is int cap && newestFirst.Count > cap)
                newestFirst = newestFirst.Take(cap).ToList();

            // Rows and observable state are built on the UI dispatcher; each row gets
            // OnRowSelectionChanged as its selection callback.
            _ui.Post(() =>
            {
                _allRows.Clear();
                foreach (var session in newestFirst)
                    _allRows.Add(new ComparisonSessionRowViewModel(session, OnRowSelectionChanged));

                IsEmpty = _allRows.Count == 0;
                ApplyFilter();
                // Refreshes the count and prompt from the new rows, which start unselected.
                UpdateSelectionState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            EndLoad(gen);
        }
    }

    /// <summary>Re-filters <see cref="_allRows"/> by <see cref="SearchText"/> and resets
    /// to the first page.</summary>
    private void ApplyFilter()
    {
        // Leading and trailing spaces are ignored; an empty query copies every row.
        var q = SearchText?.Trim() ?? string.Empty;
        _filtered = q.Length == 0
            ? new List<ComparisonSessionRowViewModel>(_allRows)
            : _allRows.Where(r => MatchesSearch(r, q)).ToList();

        // True only when there are rows but none match, so an empty project is reported through
        // IsEmpty rather than as a search miss.
        NoSearchMatches = _allRows.Count > 0 && _filtered.Count == 0;
        PickerPage = 0;
        UpdatePickerPage();
    }

    /// <summary>
    /// A row matches when any of its date, branch, commit or outcome labels contains the query,
    /// ignoring case.
    /// </summary>
    private static bool MatchesSearch(ComparisonSessionRowViewModel r, string q) =>
        Contains(r.DateLabel, q)
        || Contains(r.BranchLabel, q)
        || Contains(r.CommitLabel, q)
        || Contains(r.OutcomeLabel, q);

    private static bool Contains(string? haystack, string needle) =>
        haystack is not null && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private void UpdatePickerPage()
    {
        // At least one page even with no rows: 0 rows give 1 page, 16 give 2, 17 give 3.
        PickerPageCount = Math.Max(1, (int)Math.Ceiling(_filtered.Count / (double)PickerPageSize));
        // Keeps the current page in range when the filtered list has shrunk.
        if (PickerPage >= PickerPageCount) PickerPage = PickerPageCount - 1;

        Sessions.Clear();
        // For example, with PickerPage 1 and 17 rows, this skips 8 and takes rows 8 to 15.
        var page = _filtered.Skip(PickerPage * PickerPageSize).Take(PickerPageSize);
        foreach (var row in page) Sessions.Add(row);

        HasMultiplePickerPages = PickerPageCount > 1;
        CanPrevPickerPage = PickerPage > 0;
        CanNextPickerPage = PickerPage < PickerPageCount - 1;
        // The label is one-based: PickerPage 1 of 3 pages is formatted with 2 and 3.
        PickerPageLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionComparison_PageFmt"),
            PickerPage + 1,
            PickerPageCount);
    }

    private void OnRowSelectionChanged(ComparisonSessionRowViewModel row)
    {
        // The cap counts selected rows across all loaded rows, not just the visible page; on the
        // free tier, a third selection is reverted here, and this call then skips the state
        // update.
        if (row.IsSelected && MaxSelectable is { } cap && _allRows.Count(r => r.IsSelected) > cap)
        {
            row.IsSelected = false;
            return;
        }
        UpdateSelectionState();
    }

    private int CountSelectedScoreable() =>
        _allRows.Count(r => r.IsSelected && r.IsScoreable);

    private void UpdateSelectionState()
    {
        SelectedCount = _allRows.Count(r => r.IsSelected);
        var scoreable = CountSelectedScoreable();
        // The free-cap hint takes priority once the cap is reached, even though Compare is then
        // enabled; otherwise the ready message is shown with at least two scoreable rows, and the
        // plain prompt below that.
        SelectionPrompt = MaxSelectable is { } cap && scoreable >= cap
            ? Loc.Get("SessionComparison_FreeCapHint")
            : scoreable >= 2
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("SessionComparison_SelectedReadyFmt"), scoreable)
            : Loc.Get("SessionComparison_SelectPrompt");

        // CanCompare is computed, so both its notification and the command's CanExecute must be
        // raised by hand.
        OnPropertyChanged(nameof(CanCompare));
        CompareCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Clears rows hidden by the search filter or on other pages too.
        foreach (var row in _allRows) row.IsSelected = false;
    }

    [RelayCommand(CanExecute = nameof(CanCompare))]
    private async Task CompareAsync()
    {
        if (_project is null) return;
        // All selected ids are sent, including unscoreable ones, in newest-first order; the
        // service reports how many it could score.
        var ids = _allRows.Where(r => r.IsSelected).Select(r => r.SessionId).ToList();
        if (ids.Count < 2) return;

        // Defense in depth: the free gate never exposes beyond the cap.
        if (MaxSelectable is { } cap && ids.Count > cap) ids = ids.Take(cap).ToList();

        SessionComparisonResult? result;
        try
        {
            // Uses the current load token, so a new Load cancels an in-flight comparison.
            result = await _comparison.GetComparisonAsync(
                _project.Id, ids, _project.IncludeGpu, _loadCts?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // On cancellation or failure, the page keeps whatever it showed before.
            return;
        }
        catch
        {
            return;
        }
        // A null result means fewer than two of the selected sessions could be scored.
        if (result is null) return; // Fewer than 2 scoreable: the prompt already explains why.

        ApplyResult(result);
    }

    private void ApplyResult(SessionComparisonResult result)
    {
        Metrics.Clear();
        foreach (var metric in result.Metrics)
        {
            // Metrics without data get no card; the first card that remains becomes the chart
            // metric.
            if (metric.HasData) Metrics.Add(new ComparisonMetricCardViewModel(metric));
        }

        SelectedChartMetric = Metrics.Count > 0 ? Metrics[0] : null;

        Spikes.Clear();
        foreach (var spike in result.Spikes) Spikes.Add(new ComparisonSpikeCardViewModel(spike));
        HasSpikes = Spikes.Count > 0;

        // Collapses the picker so the result fills the page.
        IsPickerExpanded = false; // Progressive disclosure: the result takes over.

        // The first and last points supply the date range and the chart's left and right axis
        // labels.
        if (result.Points.Count > 0)
        {
            var first = result.Points[0].StartedAt.ToLocalTime();
            var last = result.Points[^1].StartedAt.ToLocalTime();
            ResultSummary = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("SessionComparison_ResultSummaryFmt"),
                result.ScoreableCount,
                first.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture),
                last.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture));

            // Chart X axis: oldest on the left, newest on the right.
            ChartXStartLabel = first.ToString("MMM d · HH:mm", System.Globalization.CultureInfo.CurrentCulture);
            ChartXEndLabel = last.ToString("MMM d · HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        }

        // For example, 5 selected and 3 scoreable produce a note formatted with 3 and 5; otherwise
        // it is empty.
        DroppedNote = result.ScoreableCount < result.SelectedCount
            ? string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("SessionComparison_DroppedNoteFmt"),
                result.ScoreableCount,
                result.SelectedCount)
            : string.Empty;

        ApplyOverall(result);
        // Set last, so the verdict only becomes visible after every string and brush key has been
        // filled.
        HasResult = true;
    }

    /// <summary>Page-level verdict / Impact / Confidence / rollup strings
    /// and their theme brushes.</summary>
    private void ApplyOverall(SessionComparisonResult result)
    {
        // The driver phrase is built only when the result names a driver, and it appears only for
        // an improving or regressing verdict.
        var driverPhrase = result.OverallDriver is { } driver
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("SessionComparison_Overall_DriverFmt"), MetricName(driver))
            : string.Empty;

        switch (result.OverallTrend)
        {
            case ComparisonTrend.Improving:
                OverallHeadline = Loc.Get("SessionComparison_Overall_Improving");
                OverallIconValue = "fa-solid fa-arrow-trend-down";
                OverallBrushKey = "SuccessBrush";
                OverallSoftBrushKey = "SuccessSoftBrush";
                OverallDetail = driverPhrase;
                break;
            case ComparisonTrend.Regressing:
                OverallHeadline = Loc.Get("SessionComparison_Overall_Regressing");
                OverallIconValue = "fa-solid fa-arrow-trend-up";
                OverallBrushKey = "ErrorBrush";
                OverallSoftBrushKey = "ErrorSoftBrush";
                OverallDetail = driverPhrase;
                break;
            default:
                OverallHeadline = Loc.Get("SessionComparison_Overall_Stable");
                OverallIconValue = "fa-solid fa-equals";
                OverallBrushKey = "TextMutedBrush";
                OverallSoftBrushKey = "InputBackgroundBrush";
                OverallDetail = string.Empty;
                break;
        }

        // The capsule label uses separate trend strings from the headline above.
        OverallStatusLabel = result.OverallTrend switch
        {
            ComparisonTrend.Regressing => Loc.Get("SessionComparison_Trend_Regressing"),
            ComparisonTrend.Improving => Loc.Get("SessionComparison_Trend_Improving"),
            _ => Loc.Get("SessionComparison_Trend_Stable"),
        };

        // Any impact level not listed here falls back to the Minimal text and to the muted brushes
        // below.
        OverallImpactLabel = result.ImpactLevel switch
        {
            ComparisonImpactLevel.Significant => Loc.Get("SessionComparison_Impact_Significant"),
            ComparisonImpactLevel.Moderate => Loc.Get("SessionComparison_Impact_Moderate"),
            ComparisonImpactLevel.Minor => Loc.Get("SessionComparison_Impact_Minor"),
            _ => Loc.Get("SessionComparison_Impact_Minimal"),
        };
        (OverallImpactBrushKey, OverallImpactSoftBrushKey) = result.ImpactLevel switch
        {
            ComparisonImpactLevel.Significant => ("ErrorBrush", "ErrorSoftBrush"),
            ComparisonImpactLevel.Moderate => ("WarningBrush", "WarningSoftBrush"),
            ComparisonImpactLevel.Minor => ("AccentBrush", "AccentSoftBrush"),
            _ => ("TextMutedBrush", "InputBackgroundBrush"),
        };

        // Combines the confidence word with the number of sessions that were scored.
        OverallConfidenceLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionComparison_ConfidenceFmt"),
            ConfidenceWord(result.Confidence),
            result.ScoreableCount);
        (OverallConfidenceBrushKey, OverallConfidenceSoftBrushKey) = result.Confidence switch
        {
            ProjectHealthConfidence.High => ("SuccessBrush", "SuccessSoftBrush"),
            ProjectHealthConfidence.Medium => ("AccentBrush", "AccentSoftBrush"),
            _ => ("TextMutedBrush", "InputBackgroundBrush"),
        };

        // Filled in as regressing, improving and stable counts, in that order.
        OverallRollupLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("SessionComparison_RollupFmt"),
            result.RegressingCount,
            result.ImprovingCount,
            result.StableCount);

        RegressionDetected = result.HasRegression;
        if (result.HasRegression)
        {
            // Names only metrics with data whose trend is regressing; for example, CPU and disk
            // regressing give the count 2 and the two localized names joined by a comma.
            var regressing = result.Metrics
                .Where(m => m.HasData && m.Trend == ComparisonTrend.Regressing)
                .Select(m => MetricName(m.Metric))
                .ToList();
            RegressionNote = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("SessionComparison_RegressionDetectedFmt"),
                regressing.Count,
                string.Join(", ", regressing));
        }
        else
        {
            RegressionNote = string.Empty;
        }
    }

    private static string ConfidenceWord(ProjectHealthConfidence confidence) => confidence switch
    {
        ProjectHealthConfidence.High => Loc.Get("SessionComparison_Confidence_High"),
        ProjectHealthConfidence.Medium => Loc.Get("SessionComparison_Confidence_Medium"),
        _ => Loc.Get("SessionComparison_Confidence_Low"),
    };

    /// <summary>
    /// Metrics not listed here fall back to the CPU label.
    /// </summary>
    private static string MetricName(AnomalyMetric metric) => metric switch
    {
        AnomalyMetric.Cpu => Loc.Get("SessionComparison_Metric_Cpu"),
        AnomalyMetric.MemoryAvg => Loc.Get("SessionComparison_Metric_Ram"),
        AnomalyMetric.NetworkSent => Loc.Get("SessionComparison_Metric_Network"),
        AnomalyMetric.DiskRead => Loc.Get("SessionComparison_Metric_Disk"),
        AnomalyMetric.GpuDedicatedVram => Loc.Get("SessionComparison_Metric_Gpu"),
        AnomalyMetric.LaunchDuration => Loc.Get("SessionComparison_Metric_Launch"),
        _ => Loc.Get("SessionComparison_Metric_Cpu"),
    };

    private void RefreshLocalization()
    {
        // Rebuilds the prompt from the current selection so its text uses the new language.
        UpdateSelectionState();
        OnPropertyChanged(nameof(ProjectName));
    }

    // ---- Shared secondary navigation ----

    [RelayCommand]
    private void GoToDashboard() => _navigation.NavigateTo<DashboardPageViewModel>();

    [RelayCommand]
    private async Task GoToMonitoringAsync()
    {
        if (_project is null) return;
        // Attaches the monitor page to this project before navigating, so it opens on the
        // project's data.
        var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
        await monitor.AttachToProjectAsync(_project);
        _navigation.NavigateTo(monitor);
    }

    [RelayCommand]
    private void GoToOverview()
    {
        if (_project is null) return;
        // Each target page is loaded with the current project before navigating to it.
        var overview = _services.Services.GetRequiredService<ProjectOverviewViewModel>();
        overview.Load(_project);
        _navigation.NavigateTo(overview);
    }

    [RelayCommand]
    private void GoToHistory()
    {
        if (_project is null) return;
        var history = _services.Services.GetRequiredService<ProjectHistoryPageViewModel>();
        history.Load(_project);
        _navigation.NavigateTo(history);
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (_project is null) return;
        var vm = _services.Services.GetRequiredService<ProjectSettingsViewModel>();
        vm.Load(_project);
        var dialog = new ProjectSettingsDialog { DataContext = vm };
        // Without a classic desktop main window, the dialog is never shown.
        if (MainWindow() is not { } owner) return;
        var result = await dialog.ShowDialog<Project?>(owner);
        // A saved project comes back from the dialog and is reloaded, which clears the selection
        // and the result.
        if (result is not null) Load(result);
    }

    /// <summary>
    /// Null when the app is not running with a classic desktop lifetime.
    /// </summary>
    private static Window? MainWindow() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
