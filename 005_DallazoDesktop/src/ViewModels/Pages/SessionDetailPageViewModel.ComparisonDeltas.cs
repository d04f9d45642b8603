/*
 * Holds the observable state for a comparison view: three boolean flags, a status icon value, a
 * first-run summary, a window label, and a group of four strings for each of seven metrics. Each
 * field carries ObservableProperty, so the CommunityToolkit generator emits a public property
 * named without the underscore and with its first letter capitalized, and that property raises
 * change notification when set. The file contains no logic of its own.
 */
using Dallazo.Desktop.Converters;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class SessionDetailPageViewModel : ViewModelBase
{
    #region Comparison States

    /// <summary>
    /// The generated property, ComparisonStatusIconValue, notifies only when the new value differs
    /// from the current one under the default equality check.
    /// </summary>
    [ObservableProperty]
    private string _comparisonStatusIconValue;

    /// <summary>
    /// Each of these three flags is its own property, so bindings can react to each one separately;
    /// nothing in this file ties them together.
    /// </summary>
    [ObservableProperty]
    private bool _isComparisonCollecting;

    [ObservableProperty]
    private bool _isComparisonUnavailable;

    [ObservableProperty]
    private bool _isComparisonFirstRun;

    [ObservableProperty]
    private string _comparisonFirstRunSummary;

    [ObservableProperty]
    private string _comparisonWindowLabel;

    /// <summary>
    /// Every metric uses the same four fields (delta text, icon, brush key and detail), so the
    /// bindings for each metric have the same shape.
    /// </summary>
    [ObservableProperty]
    private string _comparisonCpuDeltaText;

    [ObservableProperty]
    private string _comparisonCpuDeltaIcon;

    [ObservableProperty]
    private string _comparisonCpuDeltaBrushKey;

    [ObservableProperty]
    private string _comparisonCpuDeltaDetail;

    [ObservableProperty]
    private string _comparisonRamDeltaText;

    [ObservableProperty]
    private string _comparisonRamDeltaIcon;

    [ObservableProperty]
    private string _comparisonRamDeltaBrushKey;

    [ObservableProperty]
    private string _comparisonRamDeltaDetail;

    [ObservableProperty]
    private string _comparisonNetworkDeltaText;

    [ObservableProperty]
    private string _comparisonNetworkDeltaIcon;

    [ObservableProperty]
    private string _comparisonNetworkDeltaBrushKey;

    [ObservableProperty]
    private string _comparisonNetworkDeltaDetail;

    [ObservableProperty]
    private string _comparisonDiskDeltaText;

    [ObservableProperty]
    private string _comparisonDiskDeltaIcon;

    [ObservableProperty]
    private string _comparisonDiskDeltaBrushKey;

    [ObservableProperty]
    private string _comparisonDiskDeltaDetail;

    [ObservableProperty]
    private string _comparisonGpuDeltaText;

    [ObservableProperty]
    private string _comparisonGpuDeltaIcon;

    [ObservableProperty]
    private string _comparisonGpuDeltaBrushKey;

    [ObservableProperty]
    private string _comparisonGpuDeltaDetail;

    [ObservableProperty]
    private string _comparisonGpuUsageDeltaText;

    [ObservableProperty]
    private string _comparisonGpuUsageDeltaIcon;

    [ObservableProperty]
    private string _comparisonGpuUsageDeltaBrushKey;

    [ObservableProperty]
    private string _comparisonGpuUsageDeltaDetail;

    /// <summary>
    /// Unlike the metric groups above, the CPU temperature group is declared nullable, so its
    /// generated properties accept null.
    /// </summary>
    [ObservableProperty]
    private string? _comparisonCpuTemperatureDeltaText;

    [ObservableProperty]
    private string? _comparisonCpuTemperatureDeltaIcon;

    [ObservableProperty]
    private string? _comparisonCpuTemperatureDeltaBrushKey;

    [ObservableProperty]
    private string? _comparisonCpuTemperatureDeltaDetail;
    #endregion
}
