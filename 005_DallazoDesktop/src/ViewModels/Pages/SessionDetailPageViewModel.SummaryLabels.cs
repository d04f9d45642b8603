/*
 * Holds the bindable state behind the session detail page's summary: display strings, visibility
 * flags and colour brushes for the branch, commit, CPU, RAM, network, disk, launch and GPU
 * figures. CommunityToolkit's generator turns each marked field into a public property that raises
 * change notifications when its value changes.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class SessionDetailPageViewModel : ViewModelBase
{
    #region Properties

    [ObservableProperty]
    private string? _outcomeTooltip;

    [ObservableProperty]
    private string _branchLabel;

    [ObservableProperty]
    private bool _hasBranch;

    [ObservableProperty]
    private string _commitLabel;

    [ObservableProperty]
    private string _commitSubject;

    [ObservableProperty]
    private bool _hasCommit;

    /// <summary>
    /// Avalonia brushes, so views can bind colours straight to these properties without a
    /// converter.
    /// </summary>
    [ObservableProperty]
    private IBrush _branchColorBrush;

    [ObservableProperty]
    private IBrush _branchSoftColorBrush;

    [ObservableProperty]
    private IBrush _commitColorBrush;

    [ObservableProperty]
    private IBrush _commitSoftColorBrush;

    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// The metric labels are nullable strings, so a view can bind to them before any value has been
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private string? _avgCpuLabel;

    [ObservableProperty]
    private string? _peakCpuLabel;

    [ObservableProperty]
    private string? _p95CpuLabel;

    [ObservableProperty]
    private string? _avgRamLabel;

    [ObservableProperty]
    private string? _peakRamLabel;

    [ObservableProperty]
    private string? _avgPrivateRamLabel;

    [ObservableProperty]
    private string? _peakPrivateRamLabel;

    [ObservableProperty]
    private bool _hasPrivateRam;

    [ObservableProperty]
    private string? _totalNetSentLabel;

    [ObservableProperty]
    private string? _totalNetRecvLabel;

    [ObservableProperty]
    private string? _peakNetSentLabel;

    [ObservableProperty]
    private string? _peakNetRecvLabel;

    [ObservableProperty]
    private string? _totalDiskReadLabel;

    [ObservableProperty]
    private string? _totalDiskWriteLabel;

    [ObservableProperty]
    private string? _launchDurationLabel;

    /// <summary>
    /// Setting HasLaunchData also raises change notifications for GpuCardRow, GpuCardColumn and
    /// GpuCardMargin, so bound views re-read those layout values when launch data appears or
    /// disappears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GpuCardRow))]
    [NotifyPropertyChangedFor(nameof(GpuCardColumn))]
    [NotifyPropertyChangedFor(nameof(GpuCardMargin))]
    private bool _hasLaunchData;

    [ObservableProperty]
    private bool _hasGpu;

    [ObservableProperty]
    private bool _showGpuVramCard;

    [ObservableProperty]
    private bool _showGpuUsageCard;

    /// <summary>
    /// The generator names each property after its field without the underscore and with a capital
    /// first letter, so _avgGpuLabel becomes AvgGpuLabel.
    /// </summary>
    [ObservableProperty]
    private string? _avgGpuLabel;

    [ObservableProperty]
    private string? _peakGpuLabel;

    [ObservableProperty]
    private string? _avgGpuDedVramLabel;

    #endregion
}
