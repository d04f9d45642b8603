using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Analysis;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _hasBaseline;

    [ObservableProperty]
    private int _selectedBaselineTabIndex = -1;

    /// <summary>
    /// Indices outside 0 to 2, including the initial -1, load nothing. The load task is discarded,
    /// so its failures are not observed here.
    /// </summary>
    partial void OnSelectedBaselineTabIndexChanged(int value)
    {
        // Push-on-change ONLY
        if (value >= 0 && value <= 2)
            _ = EnsureBaselineTabLoadedAsync(value);
    }

    [ObservableProperty]
    private bool _hasLaunchStats;

    [ObservableProperty] private string _launchCountLabel = "";
    [ObservableProperty] private string _launchTypicalLabel = "";
    [ObservableProperty] private string _launchFastestLabel = "";
    [ObservableProperty] private string _launchSlowestLabel = "";
    [ObservableProperty] private string _launchReadyLabel = "";
    [ObservableProperty] private string _launchSteadyLabel = "";
    [ObservableProperty] private string _launchPeakCpuLabel = "";
    [ObservableProperty] private string _launchPeakMemLabel = "";
    [ObservableProperty] private string _launchLatestLabel = "";
    [ObservableProperty] private string _launchLatestMethodLabel = "";

    [ObservableProperty] private bool _hasLaunchTrend;
    [ObservableProperty] private string _launchTrendLabel = "";
    [ObservableProperty] private string _launchTrendSummary = "";
    [ObservableProperty] private string _launchTrendBrushKey = "";
    [ObservableProperty] private string _launchTrendSoftBrushKey = "";
    [ObservableProperty] private string _launchTrendIconValue = "";
    [ObservableProperty] private string _launchLegacyNote = "";

    [ObservableProperty] private bool _isLaunchChartVisible;
        partial void OnIsLaunchChartVisibleChanged(bool value)
    {
        // Hiding the chart, or showing it before any snapshots exist, renders nothing.
        if (!value || _launchSnapshots.Count == 0)
            return;

        LaunchChartHasData = true;

        // Host width is 0 on the first frame after display:true; re-render once
        // layout has actually measured the host, so the chart can't be stuck at a zero-width cap.
        Dispatcher.UIThread.Post(
            () => RenderLaunchChart(_launchSnapshots),
            DispatcherPriority.Background);
    }

    [ObservableProperty] private int _selectedChartTabIndex = 0;
    partial void OnSelectedChartTabIndexChanged(int value)
    {
        UpdateLaunchChartVisibility();
        // Index 2 is the long-term trends tab. The loaded and loading flags stop repeated tab
        // switches from starting a second load while one is running or after one has finished.
        if (value == 2 && !_longTermTrendsLoaded && !_longTermTrendsLoading)
            _ = EnsureLongTermTrendsLoadedAsync();
    }

    [ObservableProperty] private int _selectedTrendBucketIndex;
    /// <summary>
    /// The generated setter raises this only when the index actually changes, so assigning the same
    /// value does not reload the bucket.
    /// </summary>
    partial void OnSelectedTrendBucketIndexChanged(int value) => LoadSelectedBucket();

    [ObservableProperty] private bool _hasLongTermTrends;
    [ObservableProperty] private string _longTermHeaderLabel = "";

    [ObservableProperty] private bool _hasSpikeTrend;
    [ObservableProperty] private string _spikeTrendHeadline = "";
    [ObservableProperty] private string _spikeTrendSubLine = "";
    [ObservableProperty] private string _spikeTrendRateLabel = "";
    [ObservableProperty] private string _spikeTrendIconValue = "";
    [ObservableProperty] private string _spikeTrendBrushKey = "";
    [ObservableProperty] private string _spikeTrendSoftBrushKey = "";

    [ObservableProperty] private bool _hasBranchComparison;
}
