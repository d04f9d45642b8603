using Dallazo.Core.Models;
using Dallazo.Core.Sessions;

namespace Dallazo.Core.Stats;

// GPU half of the baseline service: VRAM and GPU utilisation impacts. Each is opt-in per project
// and needs the target plus at least MinGpuPriorsForVerdict priors with GPU data; otherwise no
// impact is added and the GPU figures of the health stay null.
public sealed partial class ProjectBaselineService
{
    private void TryAddGpuVramImpact(
        List<MetricImpact> impacts,
        bool scoreGpuVram,
        PersistedSession target,
        IReadOnlyList<PersistedSession> sessions,
        IReadOnlyList<double> weights)
    {
        if (!scoreGpuVram) return;
        TryAddGpuImpact(
            impacts, AnomalyMetric.GpuDedicatedVram, target, sessions, weights,
            s => s.Aggregates?.AvgGpuDedicatedVramBytes is { } avg ? avg : null,
            s => s.Aggregates?.PeakGpuDedicatedVramBytes is { } peak ? peak : null,
            _weights.MemoryWeight);
    }

    private void TryAddGpuUsageImpact(
        List<MetricImpact> impacts,
        bool scoreGpuUsage,
        PersistedSession target,
        IReadOnlyList<PersistedSession> sessions,
        IReadOnlyList<double> weights)
    {
        if (!scoreGpuUsage) return;
        TryAddGpuImpact(
            impacts, AnomalyMetric.GpuPercent, target, sessions, weights,
            s => s.Aggregates?.AvgGpuPercent,
            s => s.Aggregates?.PeakGpuPercent,
            _weights.CpuWeight);
    }

    // The average is the primary angle (its values become the health's Latest/Baseline GPU
    // figures), the peak the second.
    private void TryAddGpuImpact(
        List<MetricImpact> impacts,
        AnomalyMetric metric,
        PersistedSession target,
        IReadOnlyList<PersistedSession> sessions,
        IReadOnlyList<double> weights,
        Func<PersistedSession, double?> average,
        Func<PersistedSession, double?> peak,
        double resourceWeight)
    {
        if (average(target) is null) return;
        var avgAngle = BuildAngle(average(target), sessions, weights, average);
        if (avgAngle.Prior.Count < MinGpuPriorsForVerdict) return;

        impacts.Add(RegressionImpactCalculator.ComputeMultiAngle(
            metric,
            new[] { avgAngle, BuildAngle(peak(target), sessions, weights, peak) },
            resourceWeight: resourceWeight,
            absoluteFloor: RegressionImpactCalculator.FloorFor(metric, _weights),
            phaseFactor: _weights.RuntimePhaseFactor));
    }
}
