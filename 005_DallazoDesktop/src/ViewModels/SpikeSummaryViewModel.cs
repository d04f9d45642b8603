using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The head of a Monitor tab's spike list for one severity: how many spikes, and the latest one.
/// </summary>
public sealed partial class SpikeSummaryViewModel : ObservableObject
{
    private AnomalyRowViewModel? _latest;

    public SpikeSummaryViewModel(AnomalySeverity severity)
    {
        Severity = severity;
        RefreshLocalization();
    }

    public AnomalySeverity Severity { get; }

    public bool IsCritical => Severity == AnomalySeverity.Critical;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAny))]
    private int _count;

    [ObservableProperty] private string _title = string.Empty;

    [ObservableProperty] private string _latestText = string.Empty;

    public bool HasAny => Count > 0;

    /// <summary>Counts <paramref name="row"/>; the newest capture is the one the summary names.</summary>
    public void Update(AnomalyRowViewModel row)
    {
        Count++;
        if (_latest is null || row.Anomaly.CapturedAt >= _latest.Anomaly.CapturedAt)
        {
            _latest = row;
            LatestText = BuildLatestText();
        }
    }

    public void Reset()
    {
        _latest = null;
        Count = 0;
        LatestText = string.Empty;
    }

    public void RefreshLocalization()
    {
        Title = Loc.Get(IsCritical ? "Monitor_SpikesCritical" : "Monitor_SpikesWarning");
        LatestText = BuildLatestText();
    }

    private string BuildLatestText() => _latest is null
        ? string.Empty
        : string.Format(Loc.Get("Monitor_SpikeLatestFmt"), _latest.TimeText);
}
