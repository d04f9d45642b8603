/*
 * Turns the project's persisted sessions into launch statistics for the history page: summary
 * labels, a trend badge, a baseline comparison badge, a duration series in seconds and a bar row
 * per detection method. It also holds the page's navigation and session commands. ApplyLaunchStats
 * runs the sessions through LaunchStatsCalculator once and sets every launch property from that
 * one result, using the static formatting helpers for text. Each command returns early without a
 * loaded _project, except GoToDashboard, CloseSessionPanel and ToggleSessionExclusionAsync. Saving
 * settings and toggling health exclusion call ReloadAsync so the page is rebuilt from storage.
 */
using System.Diagnostics.CodeAnalysis;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using Dallazo.Desktop.Controls;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.Views.Dialogs;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Every value set here comes from the single LaunchStats built from the given list; the
    /// duration series keeps the order of DurationsChronological.
    /// </summary>
    private void ApplyLaunchStats(IReadOnlyList<PersistedSession> chronological)
    {
        LaunchStats launch = LaunchStatsCalculator.Compute(chronological);
        HasLaunchStats = launch.HasData;
        // The note exists only when the calculator excluded legacy sessions; otherwise it is set
        // to an empty string.
        LaunchLegacyNote = launch.LegacyExcludedCount > 0
            ? string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("Launch_LegacyNoteFmt"),
                launch.LegacyExcludedCount)
            : string.Empty;

        // With no data, the series, method rows, trend badge and baseline badge are reset, and the
        // method returns before any summary label is assigned.
        if (!launch.HasData)
        {
            LaunchDurationSeries.Clear();
            LaunchMethodRows.Clear();
            HasLaunchTrend = false;
            BaselineLaunchTrendText = string.Empty;
            BaselineLaunchTrendIcon = "fa-solid fa-minus";
            BaselineLaunchTrendBrushKey = "TextMutedBrush";
            return;
        }

        LaunchCountLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("Launch_CountFmt"),
            launch.LaunchCount);
        // The median is shown as the typical launch; FormatDurationMs shows a dash for zero or
        // negative values.
        LaunchTypicalLabel = FormatDurationMs(launch.MedianDurationMs);
        LaunchFastestLabel = FormatDurationMs(launch.FastestDurationMs);
        LaunchSlowestLabel = FormatDurationMs(launch.SlowestDurationMs);
        // A missing median shows a dash, and so does a present value of zero, because
        // FormatDurationMs maps values of zero or below to a dash.
        LaunchReadyLabel = launch.MedianTimeToReadyMs is { } mr
            ? FormatDurationMs(mr)
            : "—";
        LaunchSteadyLabel = launch.MedianTimeToSteadyStateMs is { } ms
            ? FormatDurationMs(ms)
            : "—";
        // Invariant culture with one optional decimal: 42.0 shows as "42 %" and 12.34 as "12.3 %".
        LaunchPeakCpuLabel = launch.MedianLaunchPeakCpuPercent is { } pc
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} %", pc)
            : "—";
        // The median byte count is cast to long, so any fractional part is truncated before
        // formatting.
        LaunchPeakMemLabel = launch.MedianLaunchPeakMemoryBytes is { } pm
            ? FormatBytes((long)pm)
            : "—";
        LaunchLatestLabel = launch.LatestDurationMs is { } last
            ? FormatDurationMs(last)
            : "—";
        // Method values that the switch does not list fall back to the Unknown label key.
        LaunchLatestMethodLabel = Loc.Get(LaunchMethodLabelKey(launch.LatestMethod));

        if (launch.Trend != LaunchTrend.Insufficient)
        {
            HasLaunchTrend = true;
            (var labelKey, var brushKey, var softKey, var iconVal, var summaryFmt)
                = LaunchTrendPresentation(launch.Trend);
            LaunchTrendLabel = Loc.Get(labelKey);
            LaunchTrendBrushKey = brushKey;
            LaunchTrendSoftBrushKey = softKey;
            LaunchTrendIconValue = iconVal;
            // Stable uses a fixed sentence; Faster and Slower put the absolute delta into their
            // format string, with a missing delta treated as 0.
            LaunchTrendSummary = launch.Trend == LaunchTrend.Stable
                ? Loc.Get("Launch_Trend_StableSummary")
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Loc.Get(summaryFmt),
                    Math.Abs(launch.TrendDeltaPercent ?? 0));
        }
        else
        {
            HasLaunchTrend = false;
        }

        // The baseline badge appears only when the gate allows it and the trend is Faster or
        // Slower with a known delta. Slower shows a positive value and Faster a negative one.
        // Faster is always green; for Slower, a delta of 30 or more is an error, 15 or more a
        // warning, and less is muted. For example, Slower with delta -20 becomes "+20" with
        // WarningBrush.
        if (_gate.CanSeeRegressionVerdict &&
            (launch.Trend == LaunchTrend.Faster || launch.Trend == LaunchTrend.Slower) &&
            launch.TrendDeltaPercent is { } delta)
        {
            var isSlowerTrend = launch.Trend == LaunchTrend.Slower;
            var signed = isSlowerTrend ? Math.Abs(delta) : -Math.Abs(delta);
            BaselineLaunchTrendIcon = isSlowerTrend
                ? "fa-solid fa-arrow-up"
                : "fa-solid fa-arrow-down";
            BaselineLaunchTrendBrushKey = !isSlowerTrend
                ? "SuccessBrush"
                : Math.Abs(delta) >= 30
                    ? "ErrorBrush"
                    : Math.Abs(delta) >= 15 ? "WarningBrush" : "TextMutedBrush";
            BaselineLaunchTrendText = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("ProjectBaseline_TrendVsUsualFmt"),
                FormatSignedPercent(signed));
        }
        else
        {
            BaselineLaunchTrendText = string.Empty;
            BaselineLaunchTrendIcon = "fa-solid fa-minus";
            BaselineLaunchTrendBrushKey = "TextMutedBrush";
        }

        // Milliseconds become seconds for the chart, so 2500 becomes 2.5.
        ReplaceObservable(
            LaunchDurationSeries,
            launch.DurationsChronological.Select(ms => ms / 1000.0).ToList());

        LaunchMethodRows.Clear();
        // Each bar is scaled to the largest count, so counts 6 and 3 give 1.0 and 0.5. The
        // maxCount check gives 0 when every count is zero, avoiding division by zero.
        var maxCount = launch.MethodBreakdown.Count > 0
            ? launch.MethodBreakdown.Max(b => b.Count)
            : 1;
        foreach (var row in launch.MethodBreakdown)
        {
            LaunchMethodRows.Add(new LaunchMethodRowViewModel(
                Loc.Get(LaunchMethodLabelKey(row.Method)),
                row.Count,
                maxCount > 0 ? (double)row.Count / maxCount : 0,
                LaunchMethodBrushKey(row.Method)));
        }
    }

    private static string LaunchMethodLabelKey(LaunchDetectionMethod method) => method switch
    {
        LaunchDetectionMethod.PortBind => "Launch_Method_PortBind",
        LaunchDetectionMethod.LogMarker => "Launch_Method_LogMarker",
        LaunchDetectionMethod.HttpReady => "Launch_Method_HttpReady",
        LaunchDetectionMethod.CpuStable => "Launch_Method_CpuStable",
        LaunchDetectionMethod.MemoryPlateau => "Launch_Method_MemoryPlateau",
        LaunchDetectionMethod.HardCap => "Launch_Method_HardCap",
        LaunchDetectionMethod.ProcessExit => "Launch_Method_ProcessExit",
        _ => "Launch_Method_Unknown"
    };

    /// <summary>
    /// Port, log and HTTP detection share the success colour, and CPU and memory share the accent
    /// colour. HardCap is a warning, and ProcessExit falls to the muted default.
    /// </summary>
    private static string LaunchMethodBrushKey(LaunchDetectionMethod method) => method switch
    {
        LaunchDetectionMethod.PortBind or
        LaunchDetectionMethod.LogMarker or
        LaunchDetectionMethod.HttpReady => "SuccessBrush",
        LaunchDetectionMethod.CpuStable or
        LaunchDetectionMethod.MemoryPlateau => "AccentBrush",
        LaunchDetectionMethod.HardCap => "WarningBrush",
        _ => "TextMutedBrush"
    };

    /// <summary>
    /// The default arm covers Stable and any other value, including Insufficient. Its summary key
    /// is a plain sentence, not a format string; ApplyLaunchStats loads that sentence directly.
    /// </summary>
    private static (string LabelKey, string BrushKey, string SoftKey, string IconValue, string SummaryFmtKey)
        LaunchTrendPresentation(LaunchTrend trend) => trend switch
    {
        LaunchTrend.Faster => (
            "Launch_Trend_Faster",
            "SuccessBrush",
            "SuccessSoftBrush",
            "fa-solid fa-arrow-trend-down",
            "Launch_Trend_FasterSummaryFmt"),
        LaunchTrend.Slower => (
            "Launch_Trend_Slower",
            "ErrorBrush",
            "ErrorSoftBrush",
            "fa-solid fa-arrow-trend-up",
            "Launch_Trend_SlowerSummaryFmt"),
        _ => (
            "Launch_Trend_Stable",
            "AccentBrush",
            "AccentSoftBrush",
            "fa-solid fa-equals",
            "Launch_Trend_StableSummary")
    };

    /// <summary>
    /// The unit is chosen before rounding: 850 gives "850 ms", 1530 gives "1.5 s", and 999.6 gives
    /// "1000 ms".
    /// </summary>
    private static string FormatDurationMs(double ms)
    {
        if (ms <= 0)
        {
            return "—";
        }

        if (ms < 1000)
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:0} ms",
                ms);
        }

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:0.#} s",
            ms / 1000.0);
    }

    /// <summary>
    /// A null working directory is compared as an empty string. The match is ordinal and
    /// case-insensitive with no path normalisation, so a trailing separator on one side makes it
    /// fail.
    /// </summary>
    private static bool IsSessionForProject(IProcessSession session, Project project) =>
        string.Equals(
            session.Request.WorkingDirectory ?? string.Empty,
            project.Directory,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cases are checked from largest to smallest. Values below 1 KiB still show as KB: 512 gives
    /// "0.5 KB", and 1536 gives "1.5 KB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        <= 0 => "—",
        >= 1024L * 1024L * 1024L => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} GB", bytes / (1024.0 * 1024.0 * 1024.0)),
        >= 1024L * 1024L => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} MB", bytes / (1024.0 * 1024.0)),
        _ => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} KB", bytes / 1024.0)
    };

    /// <summary>
    /// Smaller values get more decimals so they do not round to zero: 2.34 gives "2.3", 0.256 gives
    /// "0.26", and 0.0042 gives "0.004".
    /// </summary>
    private static string FormatCores(double cores)
    {
        if (cores >= 1)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}", cores);
        }

        if (cores >= 0.01)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}", cores);
        }

        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.000}", cores);
    }

    /// <summary>
    /// 2400 gives "2.4 GHz" and 800 gives "800 MHz"; zero or negative gives a dash.
    /// </summary>
    private static string FormatFrequency(long mhz) => mhz switch
    {
        <= 0 => "—",
        >= 1000 => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} GHz", mhz / 1000.0),
        _ => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} MHz", mhz)
    };

    private static string FormatPercent(double v) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}%", v);

    /// <summary>
    /// Returns an empty string unless both values exist; otherwise each value goes through fmt into
    /// the localized baseline/observed line.
    /// </summary>
    private static string FormatRawLine<T>(T? baseline, T? observed, Func<T, string> fmt)
        where T : struct
    {
        if (baseline is null || observed is null)
        {
            return string.Empty;
        }

        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ProjectHealth_RawLineFmt"),
            fmt(baseline.Value),
            fmt(observed.Value));
    }

    /// <summary>
    /// Differences under 1 KiB are hidden. A negative difference uses the Unicode minus sign, and
    /// the magnitude goes through FormatBytes, so 10 MB to 8 MB gives "−2 MB".
    /// </summary>
    private static string FormatBytesDelta(long? baseline, long? observed)
    {
        if (baseline is null || observed is null)
        {
            return string.Empty;
        }

        var delta = observed.Value - baseline.Value;
        if (Math.Abs(delta) < 1024)
        {
            return string.Empty;
        }

        var sign = delta >= 0 ? "+" : "−";
        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ProjectHealth_DeltaFmt"),
            sign + FormatBytes(Math.Abs(delta)));
    }

    /// <summary>
    /// Same pattern as FormatBytesDelta, but differences with magnitude under 1 are hidden and the
    /// magnitude is formatted by FormatBytesPerSec.
    /// </summary>
    private static string FormatBytesPerSecDelta(double? baseline, double? observed)
    {
        if (baseline is null || observed is null)
        {
            return string.Empty;
        }

        var delta = observed.Value - baseline.Value;
        if (Math.Abs(delta) < 1)
        {
            return string.Empty;
        }

        var sign = delta >= 0 ? "+" : "−";
        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("ProjectHealth_DeltaFmt"),
            sign + FormatBytesPerSec(Math.Abs(delta)));
    }

    /// <summary>
    /// A clock comparison is preferred when both frequencies are known and positive. Otherwise, the
    /// CPU percentage difference is shown in points, hidden below 0.5: 40 to 43.2 gives "+3.2 pts".
    /// </summary>
    private static string FormatCpuExtra(ProjectHealth h)
    {
        if (h.LatestCpuFreqMhz is { } obsMhz &&
            h.BaselineCpuFreqMhz is { } baseMhz &&
            obsMhz > 0 && baseMhz > 0)
        {
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("ProjectHealth_CpuClockFmt"),
                FormatFrequency(baseMhz),
                FormatFrequency(obsMhz));
        }

        if (h.LatestCpuPercent is { } obs && h.BaselineCpuPercent is { } baseline)
        {
            var delta = obs - baseline;
            if (Math.Abs(delta) < 0.5)
            {
                return string.Empty;
            }

            var sign = delta >= 0 ? "+" : "−";
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("ProjectHealth_DeltaFmt"),
                sign + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} pts", Math.Abs(delta)));
        }

        return string.Empty;
    }

    /// <summary>
    /// Reloading rebuilds every localized label; the reload is started without being awaited, and
    /// nothing happens before a project is loaded.
    /// </summary>
    public void RefreshLocalization()
    {
        if (_project is not null)
        {
            _ = ReloadAsync();
        }
    }

    [RelayCommand]
    private void GoToOverview()
    {
        if (_project is null)
        {
            return;
        }

        var overview = _services.Services.GetRequiredService<ProjectOverviewViewModel>();
        overview.Load(_project);
        _navigation.NavigateTo(overview);
    }

    [RelayCommand]
    private void GoToComparison()
    {
        if (_project is null)
        {
            return;
        }

        var comparison = _services.Services.GetRequiredService<SessionComparisonPageViewModel>();
        comparison.Load(_project);
        _navigation.NavigateTo(comparison);
    }

    [RelayCommand]
    private async Task GoToMonitoringAsync()
    {
        if (_project is null)
        {
            return;
        }

        var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
        // Attaching finishes before navigation, and ConfigureAwait(true) resumes on the UI context
        // so NavigateTo runs there.
        await monitor.AttachToProjectAsync(_project).ConfigureAwait(true);
        _navigation.NavigateTo(monitor);
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (_project is null)
        {
            return;
        }

        var settingsVm = _services.Services.GetRequiredService<ProjectSettingsViewModel>();
        settingsVm.Load(_project);
        // The dialog is created before the owner check; with no main window, the method returns
        // without showing it.
        var dialog = new ProjectSettingsDialog { DataContext = settingsVm };
        var owner = MainWindow();
        if (owner is null)
        {
            return;
        }

        // A null result, such as a cancelled dialog, leaves the project unchanged; a saved Project
        // replaces _project, and the page reloads.
        var result = await dialog.ShowDialog<Project?>(owner).ConfigureAwait(true);
        if (result is not null)
        {
            _project = result;
            _ = ReloadAsync();
        }
    }

    [RelayCommand]
    private void GoToDashboard() => _navigation.NavigateTo<DashboardPageViewModel>();

    [RelayCommand]
    private async Task StopActiveSessionAsync()
    {
        if (_project is null)
        {
            return;
        }

        var active = _sessions.GetActiveSessionForProject(_project.Id);
        if (active is null)
        {
            return;
        }

        // Failures when stopping are swallowed, so the command ends quietly and the page keeps its
        // current state.
        try
        {
            await _sessions.StopAsync(active.Id).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void OpenSession(SessionHistoryRowViewModel? row)
    {
        if (row is null || _project is null)
        {
            return;
        }

        var sessionDetail = _services.Services.GetRequiredService<SessionDetailPageViewModel>();
        sessionDetail.Load(_project.Id, row.Session.Id);
        _navigation.NavigateTo(sessionDetail);
    }

    [RelayCommand]
    private void CloseSessionPanel() => SelectedSession = null;

    [RelayCommand]
    private async Task ToggleSessionExclusionAsync(SessionHistoryRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            // The stored flag is set to the inverse of the row's current value. A failure is
            // swallowed, but the reload below still runs, so the rows show what storage actually
            // holds.
            await _sessionStore.SetExcludedFromHealthAsync(
                    row.Session.Id,
                    !row.IsExcludedFromHealth)
                .ConfigureAwait(true);
        }
        catch
        {
        }

        // Uses the current load's token when one exists, so a newer load can cancel this one.
        await ReloadAsync(_loadCts?.Token ?? CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Null when the application does not run under the classic desktop lifetime or has no main
    /// window yet.
    /// </summary>
    private static Avalonia.Controls.Window? MainWindow() =>
        (Avalonia.Application.Current?.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
