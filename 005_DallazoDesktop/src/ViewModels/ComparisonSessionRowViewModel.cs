using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Sessions;
using Dallazo.Core.Stats;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One run in the Session comparison page's picker. Ticking or unticking it calls back the page,
/// which enforces the plan's cap and recounts the selection.
/// </summary>
public sealed partial class ComparisonSessionRowViewModel : ObservableObject
{
    private readonly Action<ComparisonSessionRowViewModel> _onSelectionChanged;

    [ObservableProperty]
    private bool _isSelected;

    public ComparisonSessionRowViewModel(PersistedSession session, Action<ComparisonSessionRowViewModel> onSelectionChanged)
    {
        _onSelectionChanged = onSelectionChanged;
        Session = session;
        // The comparison service scores only completed runs with usable aggregates.
        IsScoreable = RegressionImpactCalculator.IsScoreable(session);
        DateLabel = session.StartedAt.ToLocalTime().ToString("MMM d · HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        BranchLabel = session.GitBranch ?? string.Empty;
        CommitLabel = session.GitCommit is { Length: > 7 } sha ? sha[..7] : session.GitCommit ?? string.Empty;
        OutcomeLabel = session.ExitedAt is null ? Loc.Get("SessionDetail_Outcome_Running")
            : session.WasManuallyStopped ? Loc.Get("SessionDetail_Outcome_Stopped")
            : session.ExitCode is 0 or null ? Loc.Get("SessionDetail_Outcome_Exited")
            : Loc.Get("SessionDetail_Outcome_Failed");
        DurationLabel = session.ExitedAt is { } end
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}m {1:00}s",
                Math.Floor((end - session.StartedAt).TotalMinutes), (end - session.StartedAt).Seconds)
            : "—";
    }

    public PersistedSession Session { get; }
    public Guid SessionId => Session.Id;
    public bool IsScoreable { get; }
    public bool IsNotScoreable => !IsScoreable;
    public string DateLabel { get; }
    public string BranchLabel { get; }
    public bool HasBranch => BranchLabel.Length > 0;
    public string CommitLabel { get; }
    public string OutcomeLabel { get; }
    public string DurationLabel { get; }

    partial void OnIsSelectedChanged(bool value)
    {
        _onSelectionChanged(this);
        // The page unticks a row past the plan's cap from inside this change; the check box that
        // is still pushing its value misses that notice, so it is raised again once it is done.
        if (IsSelected != value)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsSelected)));
    }
}
