using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One row of the history page's session table: when the run started, how long it ran, how it
/// ended, its branch, average CPU and RAM, its launch time (time to ready for a web server), its
/// spike count and whether it is left out of the project's health baseline.
/// </summary>
public sealed partial class SessionHistoryRowViewModel : ObservableObject
{
    private readonly bool _isWebServer;

    /// <summary>Set by the page for every other row of the visible page.</summary>
    [ObservableProperty] private bool _isAlternate;

    public SessionHistoryRowViewModel(PersistedSession session, bool isWebServer, int spikeCount)
    {
        Session = session;
        _isWebServer = isWebServer;
        SpikeCount = spikeCount;
    }

    public PersistedSession Session { get; }
    public int SpikeCount { get; }
    public bool HasAnomalyMarker => SpikeCount > 0;
    public bool IsExcludedFromHealth => Session.ExcludedFromHealth;

    public string StartedLabel => Session.StartedAt.ToLocalTime().ToString("MMM d, HH:mm", CultureInfo.CurrentCulture);

    public string DurationLabel
    {
        get
        {
            if (Session.ExitedAt is not { } exited) return "—";
            var d = exited - Session.StartedAt;
            return d.TotalHours >= 1 ? $"{(int)d.TotalHours}h {d.Minutes:00}m"
                : d.TotalMinutes >= 1 ? $"{(int)d.TotalMinutes}m {d.Seconds:00}s"
                : $"{Math.Max(0, d.Seconds)}s";
        }
    }

    public SessionOutcome Outcome => SessionOutcomeClassifier.Classify(Session);
    public string OutcomeLabel => Loc.Get("ProjectHistory_Outcome_" + Outcome);

    public string OutcomeBrushKey => Outcome switch
    {
        SessionOutcome.CrashedEarly or SessionOutcome.CrashedDuringLaunch or SessionOutcome.CrashedLate => "ErrorBrush",
        SessionOutcome.Orphaned => "WarningBrush",
        SessionOutcome.Running => "AccentBrush",
        _ => "SuccessBrush",
    };

    public string BranchLabel => Session.GitBranch ?? "—";

    public string CpuLabel => Session.Aggregates?.AvgCpuPercent is { } cpu
        ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} %", cpu)
        : "—";

    public string RamLabel => Session.Aggregates?.AvgMemoryBytes is { } ram && ram > 0
        ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} MB", ram / (1024.0 * 1024))
        : "—";

    public string LaunchLabel => (_isWebServer ? Session.Aggregates?.LaunchTimeToReadyMs : Session.Aggregates?.LaunchDurationMs) is { } ms
        ? ms < 1000 ? $"{ms} ms" : string.Format(CultureInfo.InvariantCulture, "{0:0.#} s", ms / 1000.0)
        : "—";

    public string SpikeCountLabel => SpikeCount.ToString(CultureInfo.InvariantCulture);
}
