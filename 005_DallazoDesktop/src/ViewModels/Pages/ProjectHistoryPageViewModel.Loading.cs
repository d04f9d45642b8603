using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    [RelayCommand]
    private void ToggleLaunchChart()
    {
        IsLaunchChartVisible = !IsLaunchChartVisible;
    }

    // True when the user is on Health and can see the regression verdict.
    public bool IsHealthRealContentVisible =>
        IsHealthTabSelected && CanSeeRegressionVerdict;

    /// <summary>
    /// The complement of IsHealthRealContentVisible on the Health tab: users without the regression
    /// verdict see the locked placeholder instead.
    /// </summary>
    public bool IsHealthLockedVisible =>
        IsHealthTabSelected && !CanSeeRegressionVerdict;

    // view convenience: which chart tab is currently selected
    public bool IsCpuChartSelected => SelectedChartTabIndex == 0;
    public bool IsRamChartSelected => SelectedChartTabIndex == 1;
    public bool IsNetworkChartSelected => SelectedChartTabIndex == 2;
    public bool IsGpuChartSelected => SelectedChartTabIndex == 3;

    // view convenience: which bucket filter is active
    public bool IsSessionBucketSelected => SelectedTrendBucketIndex == 0;
    public bool IsHourlyBucketSelected  => SelectedTrendBucketIndex == 1;
    public bool IsDailyBucketSelected   => SelectedTrendBucketIndex == 2;

    // compare-button gate: both dropdowns are populated and they're not the same branch
    public bool CanRunBranchComparison =>
        !string.IsNullOrEmpty(SelectedBaselineBranch) &&
        !string.IsNullOrEmpty(SelectedTargetBranch) &&
        !string.Equals(SelectedBaselineBranch, SelectedTargetBranch, StringComparison.Ordinal);

    // The view binds each Health-tab baseline-trend row's visibility to one of
    // these instead of to the metric card directly, so locked (non-regression-capable)
    // users never render the row even if a metric card happens to exist in memory.
    public bool ShowCpuBaselineTrend     => CanSeeRegressionVerdict && CpuMetricCard     is not null;
    public bool ShowRamBaselineTrend     => CanSeeRegressionVerdict && RamMetricCard     is not null;
    public bool ShowNetworkBaselineTrend => CanSeeRegressionVerdict && NetworkMetricCard is not null;
    public bool ShowLaunchBaselineTrend  => CanSeeRegressionVerdict && LaunchMetricCard  is not null;
    public bool ShowGpuBaselineTrend     => CanSeeRegressionVerdict && GpuMetricCard     is not null;

    // Keeps the Health card grid hidden when there is no health data and while the
    // baseline is still collecting or unavailable.
    public bool IsHealthGridVisible => HasHealth && !IsCollectingBaseline && !IsUnavailableBaseline;

    [RelayCommand]
    private void ToggleConfidenceBreakdown() => IsConfidenceBreakdownExpanded = !IsConfidenceBreakdownExpanded;

    [RelayCommand]
    private void GoPreviousSessionPage()
    {
        // Bounds guards keep the page index within 0..SessionPageCount-1 even if the command runs
        // while the button is disabled.
        if (CurrentSessionPage > 0)
        {
            CurrentSessionPage--;
            UpdateVisibleSessionPage();
        }
    }

    [RelayCommand]
    private void GoNextSessionPage()
    {
        if (CurrentSessionPage < SessionPageCount - 1)
        {
            CurrentSessionPage++;
            UpdateVisibleSessionPage();
        }
    }

    public bool HasSelectedSession => SelectedSession is not null;

    public Project? Project => _project;
    public bool HasGpu => _project?.IncludeGpu == true;
    public bool ShowGpuVramCard => HasGpu && (_project?.ScoreGpuVram == true);
    public bool ShowGpuUsageCard => HasGpu && (_project?.ScoreGpuUsage == true);

    public void Load(Project project)
    {
        _project = project;

        // Cancelling the previous token makes an in-flight ReloadAsync for an earlier project stop
        // at its next cancellation check instead of publishing over this one.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        _exitedReloadCts?.Cancel();

        ProjectName = project.Name;
        StackBadge = "—";
        IsWebServerProject = project.WebServer is not null;
        // These are computed from _project, which has no setter to raise their change
        // notifications.
        OnPropertyChanged(nameof(HasGpu));
        OnPropertyChanged(nameof(ShowGpuVramCard));
        OnPropertyChanged(nameof(ShowGpuUsageCard));
        HasActiveSession = _sessions.GetActiveSessionForProject(project.Id) is not null;
        CurrentSessionPage = 0;
        // A project without GPU hides the GPU chart, so a stale GPU tab selection falls back to
        // CPU.
        if (!HasGpu && SelectedChartTabIndex == 3)
        {
            SelectedChartTabIndex = 0;
        }
        // Fire-and-forget: ReloadAsync handles its own failures and cancellation.
        _ = ReloadAsync(_loadCts.Token);
    }

    private async Task ReloadAsync(CancellationToken ct = default)
    {
        // Snapshot the project so a Load that runs while this reload is awaiting cannot switch the
        // project used by the later service calls.
        var project = _project;
        if (project is null) return;

        // Claim this reload's generation as the single source of truth for "loading".
        // EndLoad below releases it in every exit path — success, caught exception,
        // or cancellation — so a superseded reload's `finally` sees a generation it no
        // longer owns and leaves whatever the active reload has published untouched.
        var gen = BeginLoad();
        try
        {
            var sessions = await _sessionStore.LoadForProjectAsync(project.Id, limit: 5000, ct)
                .ConfigureAwait(true);
            if (ct.IsCancellationRequested) return;

            IReadOnlyList<Anomaly> anomalies;
            try
            {
                anomalies = await _anomalyStore.LoadForProjectAsync(project.Id, limit: 500, ct)
                    .ConfigureAwait(true);
            }
            catch
            {
                anomalies = Array.Empty<Anomaly>();
            }

            // Chronological (oldest-first) drives every chart series; newest-first
            // drives the session rows. We sort copies rather than reshape the store.
            var chronological = sessions.OrderBy(s => s.StartedAt).ToList();
            var newestFirst = sessions.OrderByDescending(s => s.StartedAt).ToList();

            // Sessions and anomalies are published before the baseline, trend and branch reads, so
            // the charts and rows appear without waiting on those slower reads.
            UpdateState(chronological, newestFirst, anomalies);

            // Regression baseline, loaded after the primary session update publishes.
            // A failure here is forgiven: the baseline surface falls back to its empty state.
            ProjectBaselineSummary? baseline = null;
            try {
                baseline = await _baselineService.GetSummaryAsync(
                    project.Id,
                    _gate.BaselineWindowSize,
                    project.IncludeGpu && project.ScoreGpuVram,
                    project.IncludeGpu && project.ScoreGpuUsage,
                    ct).ConfigureAwait(true);
            } catch (OperationCanceledException) {
                // Rethrown so the outer handler returns without applying a baseline for a
                // superseded reload.
                throw;
            } catch {
                // The banner/health surface falls back to its empty state below rather
                // than breaking the whole page on a baseline-read failure.
            }
            if (ct.IsCancellationRequested) return;
            ApplyBaseline(baseline);

            // Trend-bucket snapshots power the hourly/daily trend charts. A failure here
            // is forgiven and the charts fall back to the per-session view.
            try {
                // Hourly and daily are loaded as a pair: if either read fails, both are reset to
                // null and the trend charts fall back to the session view.
                _trendHourly = await _trendService.GetTrendAsync(project.Id, TrendBucket.Hourly, sessionLimit: 5000, ct)
                    .ConfigureAwait(true);
                _trendDaily = await _trendService.GetTrendAsync(project.Id, TrendBucket.Daily, sessionLimit: 5000, ct)
                    .ConfigureAwait(true);
            } catch (OperationCanceledException) {
                throw;
            } catch {
                _trendHourly = null;
                _trendDaily = null;
            }
            if (ct.IsCancellationRequested) return;
            // UpdateState already rendered with the older trend data, so rendering again lets an
            // hourly or daily selection pick up the freshly loaded buckets.
            ApplyTrendBucket();

            // Populate the branch dropdowns on the UI thread.
            IReadOnlyList<string> knownBranches;
            try {
                // The continuation resumes on the captured context; the dropdown update is posted
                // to the UI rather than applied here.
                knownBranches = await _branchService.GetKnownBranchesAsync(project.Id, ct)
                    .ConfigureAwait(true);
                if (!ct.IsCancellationRequested)
                    _ui.Post(() => ApplyKnownBranches(knownBranches));
            } catch {
                // Fall back to the "no branches" state.
                _ui.Post(() => ApplyKnownBranches(Array.Empty<string>()));
            }

            // Long-term trend over a rolling 30-day window; a failure here is forgiven.
            ProjectLongTermTrend? longTerm;
            try {
                longTerm = await _longTermService.GetTrendAsync(project.Id, windowDays: 30, ct)
                    .ConfigureAwait(true);
            } catch (OperationCanceledException) {
                throw;
            } catch {
                // Falls back to the hidden/empty block below rather than breaking
                // the whole page on a long-term-read failure.
                longTerm = null;
            }
            if (ct.IsCancellationRequested) return;
            ApplyLongTermTrend(longTerm);
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            // Leave whatever has been published so far in place.
        }
        finally
        {
            // Always release this reload's generation claim — published state was
            // already applied by UpdateState above, independently of this flag.
            EndLoad(gen);
        }
    }

    /// <summary>
    /// Rebuilds every session-derived surface: summary strip, per-session chart arrays and markers,
    /// badges, spike cards, baseline trends and the paged row list.
    /// </summary>
    private void UpdateState(
        IReadOnlyList<PersistedSession> chronological,
        IReadOnlyList<PersistedSession> newestFirst,
        IReadOnlyList<Anomaly> anomalies)
    {
        if (_project is null) return;

        var total = chronological.Count;
        // Exactly one of empty (0 runs), sparse (1–2) or trend (3 or more) holds.
        IsEmpty = total == 0;
        IsSparse = total > 0 && total < 3;
        HasTrend = total >= 3;

        ApplyLaunchStats(chronological);

        // History summary strip.
        if (total > 0)
        {
            var monitoredSince = chronological[0].StartedAt.ToLocalTime();
            // Days are truncated, and Math.Max below shows at least 1. A first run 36 hours ago
            // gives 1.5, shown as 1.
            var days = (int)(DateTimeOffset.UtcNow - chronological[0].StartedAt).TotalDays;
            MonitoredSinceLabel = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("ProjectHistory_MonitoredSinceFmt"),
                monitoredSince.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture),
                Math.Max(1, days),
                total);
        }
        else
        {
            MonitoredSinceLabel = Loc.Get("ProjectHistory_NotMonitoredYet");
        }

        // Per-session arrays (in chronological order) for the project-scale charts.
        _perSessionCpu.Clear();
        _perSessionRamMb.Clear();
        _perSessionNetMb.Clear();
        _perSessionGpuVramMb.Clear();
        _perSessionStartedAt.Clear();

        var avgCpuList = new List<double>(chronological.Count);
        var avgRamList = new List<double>(chronological.Count);
        var totalNetList = new List<double>(chronological.Count);
        var avgCpuCoresList = new List<double>(chronological.Count);
        var avgGpuVramList = new List<double>(chronological.Count);
        foreach (var session in chronological)
        {
            var agg = session.Aggregates;
            // Missing aggregates plot as 0 so every per-session array stays the same length as
            // _perSessionStartedAt and the annotation positions. The medians below use only
            // present values: with 3 sessions and one lacking aggregates, the chart has 3 points
            // but the CPU median covers 2.
            var cpu = agg?.AvgCpuPercent ?? 0;
            var ramMem = agg?.AvgMemoryBytes ?? 0;
            var netSent = agg?.TotalNetSentBytes ?? 0;
            var netRecv = agg?.TotalNetReceivedBytes ?? 0;

            _perSessionCpu.Add(cpu);
            // Bytes to MiB: 52,428,800 bytes becomes 50.
            _perSessionRamMb.Add(ramMem / (1024.0 * 1024));
            var netMb = (netSent + netRecv) / (1024.0 * 1024);
            _perSessionNetMb.Add(netMb);
            var gpuMb = (agg?.AvgGpuDedicatedVramBytes ?? 0) / (1024.0 * 1024);
            _perSessionGpuVramMb.Add(gpuMb);
            _perSessionStartedAt.Add(session.StartedAt);

            if (agg?.AvgCpuPercent is { } c) avgCpuList.Add(c);
            if (agg?.AvgMemoryBytes is { } m) avgRamList.Add(m / (1024.0 * 1024));
            // Network is added for every session, so a session without aggregates counts as 0 MiB
            // in the network median, unlike the CPU, RAM and VRAM medians.
            totalNetList.Add(netMb);
            if (agg?.AvgCpuCoresUsed is { } cc) avgCpuCoresList.Add(cc);
            if (agg?.AvgGpuDedicatedVramBytes is { } gv) avgGpuVramList.Add(gv / (1024.0 * 1024));
        }

        // Project badges show a typical session's value, using a robust median.
        if (avgCpuList.Count > 0)
        {
            var typicalCpu = RobustStats.Median(avgCpuList);
            var cpuLabel = string.Format(
                System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} %", typicalCpu);

            // Secondary "≈ N cores" beside the per-machine percentage; observation-only.
            if (avgCpuCoresList.Count > 0)
            {
                var typicalCores = RobustStats.Median(avgCpuCoresList);
                cpuLabel += string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    " · ≈ {0} cores",
                    FormatCores(typicalCores));
            }

            OverallAvgCpuLabel = cpuLabel;
        }
        else
        {
            OverallAvgCpuLabel = "—";
        }

        // The median is in MiB and is scaled back to bytes for FormatBytes. The cast drops any
        // fractional byte.
        OverallAvgRamLabel = avgRamList.Count > 0
            ? FormatBytes((long)(RobustStats.Median(avgRamList) * 1024 * 1024))
            : "—";

        TotalNetworkLabel = totalNetList.Count > 0
            ? FormatBytes((long)(RobustStats.Median(totalNetList) * 1024 * 1024))
            : "—";

        OverallAvgGpuVramLabel = avgGpuVramList.Count > 0
            ? FormatBytes((long)(RobustStats.Median(avgGpuVramList) * 1024 * 1024))
            : "—";

        // Aggregate anomaly indices, mapped into chronological-session-position space.
        _perSessionCpuAnnotations.Clear();
        _perSessionRamAnnotations.Clear();
        _perSessionNetAnnotations.Clear();
        _perSessionGpuAnnotations.Clear();

        if (anomalies.Count > 0 && chronological.Count > 0)
        {
            // Anomalies carry a session id, but the chart annotations need the session's index in
            // the chronological series.
            var sessionPosition = new Dictionary<Guid, int>(chronological.Count);
            for (var i = 0; i < chronological.Count; i++)
            {
                sessionPosition[chronological[i].Id] = i;
            }

            // Sets collapse several anomalies on the same session and chart into one marker. They
            // are sorted ascending when copied out below.
            var cpuAnn = new HashSet<int>();
            var ramAnn = new HashSet<int>();
            var netAnn = new HashSet<int>();
            var gpuAnn = new HashSet<int>();
            foreach (var anomaly in anomalies)
            {
                // Anomalies for sessions outside the loaded set have no chart position and are
                // dropped.
                if (!sessionPosition.TryGetValue(anomaly.SessionId, out var pos)) continue;

                switch (anomaly.Metric)
                {
                    case AnomalyMetric.Cpu:
                        cpuAnn.Add(pos);
                        break;
                    case AnomalyMetric.MemoryAvg:
                    case AnomalyMetric.MemoryPeak:
                        ramAnn.Add(pos);
                        break;
                    case AnomalyMetric.NetworkSent:
                    case AnomalyMetric.NetworkReceived:
                        netAnn.Add(pos);
                        break;
                    case AnomalyMetric.GpuPercent:
                        gpuAnn.Add(pos);
                        break;
                    // Execution anomalies are marked on the CPU chart. Metrics not listed here get
                    // no chart marker.
                    case AnomalyMetric.LaunchDuration:
                        cpuAnn.Add(pos);
                        break;
                }
            }
            foreach (var pos in cpuAnn.OrderBy(x => x)) _perSessionCpuAnnotations.Add(pos);
            foreach (var pos in ramAnn.OrderBy(x => x)) _perSessionRamAnnotations.Add(pos);
            foreach (var pos in netAnn.OrderBy(x => x)) _perSessionNetAnnotations.Add(pos);
            foreach (var pos in gpuAnn.OrderBy(x => x)) _perSessionGpuAnnotations.Add(pos);
        }

        ApplyTrendBucket();

        // Per-session spike count, for the session rows.
        var spikeCountBySession = new Dictionary<Guid, int>(anomalies.Count);
        foreach (var anomaly in anomalies)
        {
            spikeCountBySession.TryGetValue(anomaly.SessionId, out var existing);
            spikeCountBySession[anomaly.SessionId] = existing + 1;
        }

        BuildProjectSpikeCards(chronological, anomalies);
        BuildBaselineMetricTrends(chronological);

        // Rebuild the full row list (newest first) ONCE; the view shows a filtered page of it.
        _allSessionRows.Clear();
        // A null cap means no limit. Rows are newest first, so a cap keeps the most recent
        // sessions.
        var rowCap = _gate.UiSessionDisplayCap ?? int.MaxValue;
        var taken = 0;
        foreach (var session in newestFirst)
        {
            if (taken >= rowCap) break;
            var spikeCount = spikeCountBySession.TryGetValue(session.Id, out var c) ? c : 0;
            _allSessionRows.Add(new SessionHistoryRowViewModel(session, IsWebServerProject, spikeCount));
            taken++;
        }

        ApplySessionFilter();

        // The cap banner depends on the rows just rebuilt against the display cap.
        OnPropertyChanged(nameof(IsSessionCapBannerVisible));
    }

    private void ApplyTrendBucket()
    {
        switch (SelectedTrendBucketIndex)
        {
            // The guards send an hourly or daily selection whose data failed to load to the
            // per-session view, while the bucket selection itself stays as chosen.
            case 1 when _trendHourly is not null:
                RenderTrendPoints(_trendHourly, "MMM d · HH:mm");
                break;
            case 2 when _trendDaily is not null:
                RenderTrendPoints(_trendDaily, "MMM d");
                break;
            default:
                // Session bucket uses the locally-computed per-session arrays (the default
                // view), not the trend-snapshot tables.
                RenderSessionBucket();
                break;
        }
    }

    private void RenderSessionBucket()
    {
        ReplaceObservable(CpuSeries, _perSessionCpu);
        ReplaceObservable(RamSeries, _perSessionRamMb);
        ReplaceObservable(NetworkSeries, _perSessionNetMb);
        ReplaceObservable(GpuVramSeries, _perSessionGpuVramMb);
        ReplaceObservable(CpuAnnotations, _perSessionCpuAnnotations);
        ReplaceObservable(RamAnnotations, _perSessionRamAnnotations);
        ReplaceObservable(NetworkAnnotations, _perSessionNetAnnotations);
        ReplaceObservable(GpuVramAnnotations, _perSessionGpuAnnotations);
        // The median of each overlaid series is the "typical" reference line.
        CpuBaselineReference = MedianOrNull(CpuSeries);
        RamBaselineReferenceMb = MedianOrNull(RamSeries);
        NetworkBaselineReferenceMb = MedianOrNull(NetworkSeries);
        GpuVramBaselineReferenceMb = MedianOrNull(GpuVramSeries);
        ApplyDateLabels(_perSessionStartedAt, "MMM d");
    }

    private void RenderTrendPoints(ProjectTrend trend, string dateFormat)
    {
        var cpu = new List<double>(trend.Points.Count);
        var ram = new List<double>(trend.Points.Count);
        var net = new List<double>(trend.Points.Count);
        var gpu = new List<double>(trend.Points.Count);
        var times = new List<DateTimeOffset>(trend.Points.Count);

        foreach (var bucket in trend.Points)
        {
            cpu.Add(bucket.CpuPercent ?? 0);
            ram.Add(bucket.MemoryBytes is { } m ? m / (1024.0 * 1024) : 0);
            // Bucket network is a rate converted to MiB/s, while the session view plots total MiB
            // per session.
            net.Add(bucket.NetworkBytesPerSec is { } n ? n / (1024.0 * 1024) : 0);
            gpu.Add(bucket.GpuDedicatedVramBytes is { } g ? g / (1024.0 * 1024) : 0);
            times.Add(bucket.BucketStart.ToLocalTime());
        }

        ReplaceObservable(CpuSeries, cpu);
        ReplaceObservable(RamSeries, ram);
        ReplaceObservable(NetworkSeries, net);
        ReplaceObservable(GpuVramSeries, gpu);
        // Annotation positions index sessions, not buckets, so they are cleared rather than
        // carried over to bucket series.
        CpuAnnotations.Clear();
        RamAnnotations.Clear();
        NetworkAnnotations.Clear();
        GpuVramAnnotations.Clear();
        // The median across the bucket series is the "typical" reference line here too.
        CpuBaselineReference = MedianOrNull(CpuSeries);
        RamBaselineReferenceMb = MedianOrNull(RamSeries);
        NetworkBaselineReferenceMb = MedianOrNull(NetworkSeries);
        GpuVramBaselineReferenceMb = MedianOrNull(GpuVramSeries);
        ApplyDateLabels(times, dateFormat);
    }

    private void ApplyDateLabels(IReadOnlyList<DateTimeOffset> times, string format)
    {
        if (times.Count == 0)
        {
            ChartDateStartLabel = ChartDateMidLabel = ChartDateEndLabel = string.Empty;
            return;
        }
        var startTime = times[0].ToLocalTime();
        var endTime = times[^1].ToLocalTime();
        // Mid label is the element at Count/2: index 2 for both 4 and 5 points.
        var midTime = times[times.Count / 2].ToLocalTime();
        ChartDateStartLabel = startTime.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        ChartDateMidLabel = midTime.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        ChartDateEndLabel = endTime.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Clears and re-adds in place so the bound collection instance stays the one the view holds.
    /// </summary>
    private static void ReplaceObservable<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    private void ApplySessionFilter()
    {
        IEnumerable<SessionHistoryRowViewModel> filtered = SelectedSessionFilterIndex switch
        {
            1 => _allSessionRows.Where(r => r.Session.StartedAt >= DateTimeOffset.UtcNow.AddDays(-7)),
            2 => _allSessionRows.Where(r => r.Session.StartedAt >= DateTimeOffset.UtcNow.AddDays(-30)),
            _ => _allSessionRows
        };
        _filteredSessions = filtered.ToList();
        UpdateVisibleSessionPage();
    }

    private void UpdateVisibleSessionPage()
    {
        var count = _filteredSessions.Count;
        // At least one page, so an empty list still reads as page 1 of 1. With 45 rows and a page
        // size of 20 this gives 3 pages.
        SessionPageCount = Math.Max(1, (int)Math.Ceiling(count / (double)SessionPageSize));
        HasMultipleSessionPages = SessionPageCount > 1;

        // Clamp after a filter change shrinks the list below the current page.
        if (CurrentSessionPage >= SessionPageCount) CurrentSessionPage = SessionPageCount - 1;
        if (CurrentSessionPage < 0) CurrentSessionPage = 0;

        var start = CurrentSessionPage * SessionPageSize;
        var end = Math.Min(count, start + SessionPageSize);

        SessionRows.Clear();
        var stripeIndex = 0;
        for (var i = start; i < end; i++)
        {
            var row = _filteredSessions[i];
            // Striping restarts on each page, so every page begins with a non-alternate row.
            row.IsAlternate = (stripeIndex & 1) == 1;
            SessionRows.Add(row);
            stripeIndex++;
        }

        SessionPageLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ProjectHistory_PageLabelFmt"),
            CurrentSessionPage + 1, SessionPageCount);

        CanGoPreviousSessionPage = CurrentSessionPage > 0;
        CanGoNextSessionPage = CurrentSessionPage < SessionPageCount - 1;
    }

    /// <summary>First-run summary: CPU, RAM, network, disk and GPU values, each with its unit, then the
    /// run duration when one is known.</summary>
    private static string BuildFirstRunSummary(ProjectHealth h)
    {
        const int MaxParts = 6;
        var parts = new List<string>(MaxParts);

        static void AppendSummaryPart(string label, string formattedValue, List<string> target)
        {
            // Only an empty string is skipped. A missing metric formats as "—" and still appears,
            // as in "CPU —".
            if (formattedValue.Length > 0)
                target.Add($"{label} {formattedValue}");
        }

        AppendSummaryPart("CPU", h.LatestCpuPercent is { } cpu ? FormatPercent(cpu) : "—", parts);
        AppendSummaryPart("RAM", h.LatestMemoryBytes is { } ram ? FormatBytes(ram) : "—", parts);
        AppendSummaryPart("Net", h.LatestNetworkBytesPerSec is { } netRate ? FormatBytesPerSec(netRate) : "—", parts);
        AppendSummaryPart("Disk", h.LatestDiskBytesPerSec is { } diskRate ? FormatBytesPerSec(diskRate) : "—", parts);
        AppendSummaryPart("GPU", h.LatestVramUsagePercent is { } gpu ? FormatPercent(gpu) : "—", parts);

        // Duration is added only when it is known and positive.
        if (h.LatestSessionDurationSeconds is { } seconds && seconds > 0)
            parts.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("ProjectBaseline_FirstRunRanFmt"), FormatDurationSeconds(seconds)));

        return string.Join("   ·   ", parts);
    }

    /// <summary>Readable "Ns" / "Nm Ns" / "Nh Mm" for the first-run summary.</summary>
    private static string FormatDurationSeconds(double seconds)
    {
        if (seconds < 60)
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}s", seconds);

        // Examples: 125 s gives "2m 05s", and 3725 s gives "1h 02m" with the seconds dropped.
        var minutes = (int)(seconds / 60);
        var remainingSeconds = (int)(seconds % 60);
        if (minutes < 60)
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}m {1:00}s", minutes, remainingSeconds);

        var hours = minutes / 60;
        var remainingMinutes = minutes % 60;
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}h {1:00}m", hours, remainingMinutes);
    }

    /// <summary>Headline and subhead for the metric of this run that differs most from the project's
    /// rolling baseline. Output is observation-only - never a verdict.</summary>
    private (string headline, string subhead) BuildVerdictLines(MetricImpact worst)
    {
        var labelKey = MetricLabelKey(worst.Metric);
        var metricName = Loc.Get(labelKey);

        // Falls back to the bare metric name unless both the baseline and observed values exist.
        var headline = worst.BaselineValue is { } baselineV && worst.ObservedValue is { } observedV
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("ProjectBaseline_HeadlineValuesFmt"),
                metricName,
                FormatImpactValue(worst.Metric, baselineV),
                FormatImpactValue(worst.Metric, observedV))
            : metricName;

        // The delta line is always built, even when the headline lacks values.
        var subhead = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ProjectBaseline_HeadlineDeltaFmt"),
            FormatSignedPercent(worst.DeltaPercent),
            worst.RobustZ);

        return (headline, subhead);
    }

    // Formats a raw baseline/observed value in the unit of the given metric.
    private static string FormatImpactValue(AnomalyMetric metric, double value) => metric switch
    {
        AnomalyMetric.Cpu or AnomalyMetric.LaunchPeakCpu or AnomalyMetric.GpuPercent =>
            FormatPercent(value),
        AnomalyMetric.MemoryAvg or AnomalyMetric.MemoryPeak or AnomalyMetric.LaunchPeakMemory or
            AnomalyMetric.GpuDedicatedVram or AnomalyMetric.GpuSharedVram =>
            FormatBytes((long)value),
        AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived or
            AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite =>
            FormatBytesPerSec(value),
        AnomalyMetric.LaunchDuration => FormatDurationMs(value),
        _ => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>Builds the project-level spike breakdown from the comparison service and wraps each
    /// result in a [ComparisonSpikeCardViewModel] for binding.</summary>
    private void BuildProjectSpikeCards(
        IReadOnlyList<PersistedSession> chronological,
        IReadOnlyList<Anomaly> anomalies)
    {
        ProjectSpikes.Clear();

        var cards = _comparison.BuildSpikeLoad(chronological, anomalies);

        var totalSpikeInstances = 0;
        foreach (var card in cards)
        {
            ProjectSpikes.Add(new ComparisonSpikeCardViewModel(card));
            totalSpikeInstances += card.TotalCount;
        }

        // Cards are listed even when every count is zero, but the spike section flag needs at
        // least one instance.
        HasProjectSpikes = totalSpikeInstances > 0;
    }
}
