using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Stats;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// Live figures of one metric over the samples a chart shows: the latest value, its minimum,
/// average and peak, and whether the latest value runs above or below the samples before it.
/// </summary>
public sealed partial class MetricStatsViewModel : ObservableObject
{
    /// <summary>A change smaller than this fraction of the earlier average counts as flat.</summary>
    private const double FlatBand = 0.10;

    [ObservableProperty] private double _value;
    [ObservableProperty] private double _min;
    [ObservableProperty] private double _average;
    [ObservableProperty] private double _peak;
    [ObservableProperty] private DeltaTrend _trend;

    public void Reset()
    {
        Value = 0;
        Min = 0;
        Average = 0;
        Peak = 0;
        Trend = DeltaTrend.Unknown;
    }

    /// <summary>
    /// <paramref name="history"/> already holds <paramref name="latest"/> as its last item; the
    /// trend compares it with the average of the items before it.
    /// </summary>
    public void UpdateFrom(ObservableCollection<double> history, double latest)
    {
        Value = latest;
        if (history.Count == 0)
        {
            Min = Average = Peak = latest;
            Trend = DeltaTrend.Unknown;
            return;
        }

        double min = double.MaxValue, max = double.MinValue, sum = 0;
        foreach (var v in history)
        {
            if (v < min) min = v;
            if (v > max) max = v;
            sum += v;
        }
        Min = min;
        Peak = max;
        Average = sum / history.Count;

        if (history.Count < 2)
        {
            Trend = DeltaTrend.Unknown;
            return;
        }
        var before = (sum - history[^1]) / (history.Count - 1);
        var band = Math.Max(Math.Abs(before) * FlatBand, 0.1);
        Trend = latest > before + band ? DeltaTrend.Up
            : latest < before - band ? DeltaTrend.Down
            : DeltaTrend.Flat;
    }
}
