/*
 * Holds the state of the session detail page for health rollup, regression load, comparison
 * overlay, warm-up and memory growth. The CommunityToolkit source generator turns each field into
 * an observable property, so bindings update when a value is set through the generated property.
 * Assigning a backing field directly raises no change notification.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Page ViewModel for the single Session Summary view.
/// </summary>
public sealed partial class SessionDetailPageViewModel : ViewModelBase
{
    /// <summary>
    /// Comparison worst-impact value.
    /// </summary>
    [ObservableProperty]
    private string _comparisonWorstImpactLabel = "+4.6%";

    [ObservableProperty]
    private string _comparisonWorstImpactDetail =
        "Worst individual metric against the matched normal or authored-slot baseline.";

    [ObservableProperty]
    private bool _isTargetExcludedFromHealth;

    /// <summary>
    /// Starts as null until assigned, unlike the comparison labels above, which start with default
    /// text.
    /// </summary>
    [ObservableProperty]
    private string _falsePositiveLabel;

    [ObservableProperty]
    private string _falsePositiveIcon;

    /// <summary>
    /// Setting this also raises a change notification for HasRegressionRollupRow, so views bound to
    /// that row re-read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRegressionRollupRow))]
    private bool _hasRollup;

    [ObservableProperty]
    private int _rollupStableCount;

    [ObservableProperty]
    private int _rollupWatchCount;

    [ObservableProperty]
    private int _rollupRegressionCount;

    [ObservableProperty]
    private int _rollupIgnoredCount;

    [ObservableProperty]
    private double _rollupRegressionWidth;

    [ObservableProperty]
    private double _rollupWatchWidth;

    [ObservableProperty]
    private double _rollupStableWidth;

    [ObservableProperty]
    private double _rollupIgnoredWidth;

    [ObservableProperty]
    private string _rollupDetail;

    [ObservableProperty]
    private bool _isRollupExpanded;

    /// <summary>
    /// Like HasRollup, a change here also notifies HasRegressionRollupRow, so it must be set
    /// through the generated property for that row to refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRegressionRollupRow))]
    private bool _hasRegressionLoad;

    [ObservableProperty]
    private string _regressionLoadLabel;

    /// <summary>
    /// An Avalonia Thickness, so the marker's placement is given as a margin.
    /// </summary>
    [ObservableProperty]
    private Thickness _regressionLoadMarkerMargin;

    [ObservableProperty]
    private bool _isRegressionLoadExpanded;

    [ObservableProperty]
    private bool _hasComparisonOverlay;

    [ObservableProperty]
    private string _comparisonOverlayHeaderLabel;

    [ObservableProperty]
    private int _selectedComparisonOverlayTabIndex;

    [ObservableProperty]
    private bool _hasWarmUp;

    [ObservableProperty]
    private string _warmUpValueLabel;

    [ObservableProperty]
    private string _warmUpSubLine;

    /// <summary>
    /// These hold resource key strings, not brush objects.
    /// </summary>
    [ObservableProperty]
    private string _warmUpBrushKey;

    [ObservableProperty]
    private string _warmUpSoftBrushKey;

    [ObservableProperty]
    private string _warmUpIconValue;

    [ObservableProperty]
    private bool _hasMemoryGrowth;

    [ObservableProperty]
    private string _memoryGrowthValueLabel;

    [ObservableProperty]
    private string _memoryGrowthSubLine;

    [ObservableProperty]
    private string _memoryGrowthStatusLabel;
};
