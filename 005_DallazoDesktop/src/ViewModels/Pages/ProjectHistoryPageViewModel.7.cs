using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property, named without
    /// the underscore and capitalised, that raises PropertyChanged when its value changes; this is
    /// why the class is partial. Set the generated property, since writing the field directly skips
    /// the notification. This one is nullable, so bindings must accept null.
    /// </summary>
    [ObservableProperty]
    private string? _selectedBaselineBranch;

    [ObservableProperty]
    private string? _selectedTargetBranch;

    [ObservableProperty]
    private bool _hasBranchComparisonResult;

    [ObservableProperty]
    private bool _isBranchComparisonInsufficient;

    [ObservableProperty]
    private string _branchComparisonSampleLabel;

    [ObservableProperty]
    private string _branchComparisonStatusLabel;

    /// <summary>
    /// Holds a resource key as a string, not a brush object.
    /// </summary>
    [ObservableProperty]
    private string _branchComparisonStatusBrushKey;

    [ObservableProperty]
    private string _branchComparisonStatusSoftBrushKey;

    [ObservableProperty]
    private string _branchComparisonStatusIconValue;

    [ObservableProperty]
    private string _branchComparisonSummaryLabel;

    [ObservableProperty]
    private string _branchComparisonWorstImpactLabel;

    [ObservableProperty]
    private string _branchCpuDeltaText;

    [ObservableProperty]
    private string _branchCpuDeltaIcon;

    [ObservableProperty]
    private string _branchCpuDeltaBrushKey;

    [ObservableProperty]
    private string _branchCpuDeltaDetail;

    [ObservableProperty]
    private string _branchRamDeltaText;

    [ObservableProperty]
    private string _branchRamDeltaIcon;

    [ObservableProperty]
    private string _branchRamDeltaBrushKey;

    [ObservableProperty]
    private string _branchRamDeltaDetail;

    [ObservableProperty]
    private string _branchNetworkDeltaText;

    [ObservableProperty]
    private string _branchNetworkDeltaIcon;

    [ObservableProperty]
    private string _branchNetworkDeltaBrushKey;

    [ObservableProperty]
    private string _branchNetworkDeltaDetail;

    [ObservableProperty]
    private string _baselineWindowLabel;

    [ObservableProperty]
    private string _baselineCpuLabel;

    [ObservableProperty]
    private string _baselineCpuCoresLabel;

    [ObservableProperty]
    private string _baselineCpuFrequencyLabel;

    [ObservableProperty]
    private string _baselineRamLabel;

    [ObservableProperty]
    private string _baselineNetworkLabel;

    [ObservableProperty]
    private string _baselineLaunchLabel;

    [ObservableProperty]
    private bool _baselineHasLaunch;
}
