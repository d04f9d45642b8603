/*
 * Keeps one session's floating card current. Samples and anomalies arrive through hub
 * subscriptions and are posted to the UI thread before they touch any bound property. Apply
 * formats each sample and feeds every trend a history of up to ten values. ShowAlert shows a
 * warning-or-worse anomaly, and the next sample after ten seconds hides it. Dispose ends both
 * subscriptions.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using Dallazo.Desktop.Converters;
using Dallazo.Desktop.Services;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The floating monitor card of one running session: CPU, RAM, network down/up, the GPU row when
/// the sampler reads a GPU, the latest warning or critical anomaly for ten seconds, and on expand
/// disk read/write, uptime and the root PID. Each figure's trend compares it with the few samples
/// before it.
/// </summary>
public sealed partial class FloatingMonitorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each history holds at most this many samples, latest included, so a trend compares the
    /// newest value with up to nine before it.
    /// </summary>
    private const int TrendWindow = 10;
    /// <summary>
    /// Only checked when a sample arrives, so an alert can stay up past this time until the next
    /// snapshot.
    /// </summary>
    private static readonly TimeSpan AlertVisibility = TimeSpan.FromSeconds(10);

    private readonly IProcessSession _session;
    private readonly SessionManager _sessions;
    private readonly UiThreadDispatcher _ui;
    private readonly Action _openOutput;
    private readonly Action _hide;
    private readonly IDisposable _sampleSubscription;
    private readonly IDisposable _anomalySubscription;
    /// <summary>
    /// Keyed by the trend property's name, one history and stats pair per figure, created on first
    /// use in Trend.
    /// </summary>
    private readonly Dictionary<string, (ObservableCollection<double> History, MetricStatsViewModel Stats)> _trends = new();
    private DateTimeOffset _alertShownAt;

    public FloatingMonitorViewModel(
        IProcessSession session,
        string title,
        IMonitoringHub hub,
        IAnomalyHub anomalies,
        SessionManager sessions,
        UiThreadDispatcher ui,
        Action openOutput,
        Action hide)
    {
        _session = session;
        _sessions = sessions;
        _ui = ui;
        _openOutput = openOutput;
        _hide = hide;
        Title = title;
        ProcessIdText = session.RootPid.ToString(CultureInfo.InvariantCulture);
        // Hub callbacks may not run on the UI thread, so each snapshot is posted there before
        // Apply sets observable properties.
        _sampleSubscription = hub.Subscribe(session.Id, snap => _ui.Post(() => Apply(snap)));
        _anomalySubscription = anomalies.Subscribe(a =>
        {
            // Drops anomalies of other sessions and any below Warning, so only warning and
            // critical ones reach the card.
            if (a.SessionId != session.Id || a.Severity < AnomalySeverity.Warning) return;
            _ui.Post(() => ShowAlert(a));
        });
        // Applies the hub's latest snapshot at once, so the card opens with figures instead of
        // dashes until the next sample.
        if (hub.TryGetLatest(session.Id) is { } latest) Apply(latest);
    }

    public Guid SessionId => _session.Id;

    public string Title { get; }

    public string MemoryLabel => "RAM";

    [ObservableProperty] private string _cpuText = "—";
    [ObservableProperty] private DeltaTrend _cpuTrend;
    [ObservableProperty] private string _memoryText = "—";
    [ObservableProperty] private DeltaTrend _memoryTrend;
    [ObservableProperty] private string _netDownText = "—";
    [ObservableProperty] private DeltaTrend _netDownTrend;
    [ObservableProperty] private string _netUpText = "—";
    [ObservableProperty] private DeltaTrend _netUpTrend;

    /// <summary>
    /// Toggling the GPU row raises WindowHeight so the card resizes with it. HasAlert and
    /// IsExpanded do the same below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowHeight))]
    private bool _hasGpu;

    [ObservableProperty] private string _gpuText = "—";
    [ObservableProperty] private DeltaTrend _gpuTrend;
    [ObservableProperty] private string _vramText = "—";
    [ObservableProperty] private DeltaTrend _vramTrend;
    [ObservableProperty] private string _sharedMemoryText = "—";
    [ObservableProperty] private DeltaTrend _sharedMemoryTrend;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowHeight))]
    private bool _hasAlert;

    [ObservableProperty] private AnomalySeverity _alertSeverity;
    [ObservableProperty] private string _alertText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowHeight))]
    private bool _isExpanded;

    [ObservableProperty] private string _diskReadText = "—";
    [ObservableProperty] private string _diskWriteText = "—";
    [ObservableProperty] private string _uptimeText = "—";
    [ObservableProperty] private string _processIdText;

    /// <summary>The card's height follows the rows it shows: header and metrics, then each optional row.</summary>
    public double WindowHeight => 96 + (HasGpu ? 54 : 0) + (HasAlert ? 40 : 0) + (IsExpanded ? 52 : 0);

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private void OpenOutput() => _openOutput();

    [RelayCommand]
    private Task StopAsync() => _sessions.StopAsync(_session.Id);

    [RelayCommand]
    private void Hide() => _hide();

    public void Dispose()
    {
        // Ending both subscriptions stops callbacks from posting updates to a card that is gone.
        _sampleSubscription.Dispose();
        _anomalySubscription.Dispose();
    }

    private void Apply(SessionSnapshot snap)
    {
        var a = snap.Aggregate;
        // One decimal in invariant culture: 12.345 shows as "12.3%".
        CpuText = a.CpuPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
        CpuTrend = Trend(nameof(CpuTrend), a.CpuPercent);
        // Whole megabytes: the card's four columns are narrow.
        MemoryText = (a.WorkingSetBytes / (1024.0 * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB";
        // The trend is fed the raw byte count, not the rounded megabytes, so small changes still
        // count.
        MemoryTrend = Trend(nameof(MemoryTrend), a.WorkingSetBytes);
        NetDownText = BytesPerSecondConverter.Format(a.NetworkReceivedBytesPerSec) + "/s";
        NetDownTrend = Trend(nameof(NetDownTrend), a.NetworkReceivedBytesPerSec);
        NetUpText = BytesPerSecondConverter.Format(a.NetworkSentBytesPerSec) + "/s";
        NetUpTrend = Trend(nameof(NetUpTrend), a.NetworkSentBytesPerSec);

        // Without GPU support the GPU texts keep their last values behind the hidden row, and
        // their trend histories get no new samples.
        HasGpu = a.GpuSupported;
        if (a.GpuSupported)
        {
            GpuText = a.GpuPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            GpuTrend = Trend(nameof(GpuTrend), a.GpuPercent);
            // Dedicated and shared VRAM are amounts, so the byte formatter is used without the
            // "/s" suffix.
            VramText = BytesPerSecondConverter.Format(a.GpuDedicatedVramBytes);
            VramTrend = Trend(nameof(VramTrend), a.GpuDedicatedVramBytes);
            SharedMemoryText = BytesPerSecondConverter.Format(a.GpuSharedVramBytes);
            SharedMemoryTrend = Trend(nameof(SharedMemoryTrend), a.GpuSharedVramBytes);
        }

        DiskReadText = BytesPerSecondConverter.Format(a.DiskReadBytesPerSec) + "/s";
        DiskWriteText = BytesPerSecondConverter.Format(a.DiskWriteBytesPerSec) + "/s";
        var up = a.Timestamp - _session.StartedAt;
        // A timestamp before the session's start shows zero. Hours are not wrapped at 24, so 26 h
        // 5 min 9 s reads "26:05:09".
        UptimeText = up < TimeSpan.Zero ? "0:00:00" : $"{(int)up.TotalHours}:{up.Minutes:00}:{up.Seconds:00}";

        // Hides the alert on the first sample more than ten seconds after it was shown.
        if (HasAlert && DateTimeOffset.UtcNow - _alertShownAt > AlertVisibility) HasAlert = false;
    }

    private void ShowAlert(Anomaly anomaly)
    {
        AlertSeverity = anomaly.Severity;
        // Falls back to the metric's name when the anomaly carries no comparison text.
        AlertText = string.IsNullOrEmpty(anomaly.ComparisonText) ? anomaly.Metric.ToString() : anomaly.ComparisonText;
        // The time is stored before HasAlert is set, so Apply measures from this alert.
        _alertShownAt = DateTimeOffset.UtcNow;
        HasAlert = true;
    }

    /// <summary>
    /// Adds the value to this key's history and drops the oldest past ten, so the eleventh sample
    /// removes the first. The stats then compare the value with the rest, and the resulting trend
    /// is returned.
    /// </summary>
    private DeltaTrend Trend(string key, double value)
    {
        if (!_trends.TryGetValue(key, out var t))
        {
            t = (new ObservableCollection<double>(), new MetricStatsViewModel());
            _trends[key] = t;
        }
        t.History.Add(value);
        while (t.History.Count > TrendWindow) t.History.RemoveAt(0);
        t.Stats.UpdateFrom(t.History, value);
        return t.Stats.Trend;
    }
}
