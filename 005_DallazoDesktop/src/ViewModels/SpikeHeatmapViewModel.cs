/*
 * Counts spikes in four fixed metric groups (CPU, memory, network, disk), each with a warning and
 * a critical cell. Increment maps a metric to its group's row, bumps one cell and Total, then
 * rescales every cell. Rescale sets each cell's intensity to its count divided by the largest
 * single-cell count, so the busiest cell reads 1. Reset zeroes all counts, and RefreshLocalization
 * rereads each row label from its key.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// Spike counts of the attached session per metric group (CPU, RAM, network, disk) and severity;
/// each cell's intensity is its count against the busiest cell.
/// </summary>
public sealed partial class SpikeHeatmapViewModel : ObservableObject
{
    public SpikeHeatmapViewModel()
    {
        // The order matters, as Increment picks rows by index 0 to 3.
        Rows = new ObservableCollection<SpikeHeatmapRowViewModel>
        {
            new("Monitor_StatCpu"),
            new("Monitor_StatMemory"),
            new("Monitor_StatNetwork"),
            new("Monitor_StatDisk"),
        };
        RefreshLocalization();
    }

    public ObservableCollection<SpikeHeatmapRowViewModel> Rows { get; }

    [ObservableProperty] private int _total;

    public void Increment(AnomalyMetric metric, AnomalySeverity severity)
    {
        // Metrics outside these groups match no row and are dropped without touching Total.
        var row = metric switch
        {
            AnomalyMetric.Cpu or AnomalyMetric.LaunchPeakCpu => Rows[0],
            AnomalyMetric.MemoryAvg or AnomalyMetric.MemoryPeak or AnomalyMetric.LaunchPeakMemory => Rows[1],
            AnomalyMetric.NetworkSent or AnomalyMetric.NetworkReceived => Rows[2],
            AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite => Rows[3],
            _ => null
        };
        if (row is null) return;
        // Every severity other than Critical counts as a warning.
        if (severity == AnomalySeverity.Critical) row.Critical.Count++;
        else row.Warning.Count++;
        Total++;
        // One new count can raise the maximum, which changes every cell's intensity.
        Rescale();
    }

    public void Reset()
    {
        foreach (var row in Rows)
        {
            row.Warning.Count = 0;
            row.Critical.Count = 0;
        }
        Total = 0;
        Rescale();
    }

    public void RefreshLocalization()
    {
        foreach (var row in Rows) row.Label = Loc.Get(row.LabelKey);
    }

    private void Rescale()
    {
        // The maximum is over single cells, not row sums: with CPU warning 4, CPU critical 1 and
        // disk warning 2, max is 4 and the intensities are 1.0, 0.25 and 0.5. The zero check keeps
        // all intensities at 0 after Reset.
        var max = Rows.Max(r => Math.Max(r.Warning.Count, r.Critical.Count));
        foreach (var row in Rows)
        {
            row.Warning.Intensity = max == 0 ? 0 : (double)row.Warning.Count / max;
            row.Critical.Intensity = max == 0 ? 0 : (double)row.Critical.Count / max;
        }
    }
}

/// <summary>One metric group of <see cref="SpikeHeatmapViewModel"/>.</summary>
public sealed partial class SpikeHeatmapRowViewModel(string labelKey) : ObservableObject
{
    public string LabelKey { get; } = labelKey;

    [ObservableProperty] private string _label = string.Empty;

    public SpikeHeatmapCellViewModel Warning { get; } = new();

    public SpikeHeatmapCellViewModel Critical { get; } = new();
}

/// <summary>One cell of <see cref="SpikeHeatmapViewModel"/>; <see cref="Intensity"/> runs 0..1.</summary>
public sealed partial class SpikeHeatmapCellViewModel : ObservableObject
{
    [ObservableProperty] private int _count;

    [ObservableProperty] private double _intensity;
}
