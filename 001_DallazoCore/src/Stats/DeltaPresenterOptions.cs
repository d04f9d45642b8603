using Dallazo.Core.Models;

namespace Dallazo.Core.Stats;

/// <summary>
/// Tuning for <see cref="DeltaPresenter"/>. A change is shown as a trend only when its percent
/// reaches <see cref="FlatPercent"/> and its absolute size reaches the metric's floor; a baseline
/// below the floor makes a percent misleading, so the delta is shown in absolute units instead.
/// Floors of 0 disable the absolute checks.
/// </summary>
public sealed record DeltaPresenterOptions(
    double FlatPercent,
    double CpuFloorPercent,
    double MemoryFloorBytes,
    double DiskFloorBytesPerSec,
    double NetworkFloorBytesPerSec)
{
    /// <summary>A ±5 % flat band and no floors.</summary>
    public static DeltaPresenterOptions Default { get; } = new(5.0, 0, 0, 0, 0);

    /// <summary>The same options with the activity floors of <paramref name="weights"/>.</summary>
    public DeltaPresenterOptions WithDefaultFloors(RegressionWeights weights) => this with
    {
        CpuFloorPercent = weights.CpuFloorPercent,
        MemoryFloorBytes = weights.MemoryFloorBytes,
        DiskFloorBytesPerSec = weights.DiskFloorBytesPerSec,
        NetworkFloorBytesPerSec = weights.NetworkFloorBytesPerSec,
    };

    /// <summary>The floor for a metric's unit, 0 where the metric has none.</summary>
    internal double FloorFor(AnomalyMetric metric) => DeltaPresenter.UnitOf(metric) switch
    {
        DeltaPresenter.DeltaUnit.Percent => CpuFloorPercent,
        DeltaPresenter.DeltaUnit.Bytes => MemoryFloorBytes,
        DeltaPresenter.DeltaUnit.BytesPerSec => metric is AnomalyMetric.DiskRead or AnomalyMetric.DiskWrite
            ? DiskFloorBytesPerSec
            : NetworkFloorBytesPerSec,
        _ => 0,
    };
}
