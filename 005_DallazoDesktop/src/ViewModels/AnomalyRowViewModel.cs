using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One anomaly in a Monitor tab's spike list. A live row waits for the metric to fall back near
/// its baseline and then shows how long the spike lasted; a replayed (historical) row never does.
/// </summary>
public sealed partial class AnomalyRowViewModel : ObservableObject
{
    public AnomalyRowViewModel(Anomaly anomaly)
    {
        Anomaly = anomaly;
        RecoveryPending = true;
    }

    public Anomaly Anomaly { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryText))]
    private bool _recoveryPending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecoveryText))]
    private TimeSpan? _recoveredAfter;

    public AnomalySeverity Severity => Anomaly.Severity;

    public bool IsCritical => Anomaly.Severity == AnomalySeverity.Critical;

    public string TimeText => Anomaly.CapturedAt.ToLocalTime().ToString("HH:mm:ss");

    public string Message => Anomaly.ComparisonText;

    /// <summary>"recovered in 12 s" once recovered, "ongoing" while pending, empty for replays.</summary>
    public string RecoveryText => RecoveredAfter is { } after
        ? string.Format(Localization.Loc.Get("Monitor_SpikeRecoveredFmt"), FormatDuration(after))
        : RecoveryPending ? Localization.Loc.Get("Monitor_SpikeOngoing") : string.Empty;

    /// <summary>Stamps the spike's duration once; later calls leave the first one.</summary>
    public void MarkRecovered(TimeSpan elapsed)
    {
        if (!RecoveryPending) return;
        RecoveredAfter = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        RecoveryPending = false;
    }

    /// <summary>Replayed rows have no live readings to recover against.</summary>
    public void SuppressRecovery() => RecoveryPending = false;

    private static string FormatDuration(TimeSpan t) => t.TotalSeconds < 60
        ? $"{t.TotalSeconds:0} s"
        : t.TotalMinutes < 60 ? $"{(int)t.TotalMinutes} min {t.Seconds} s" : $"{(int)t.TotalHours} h {t.Minutes} min";
}
