using Dallazo.Core.Models;

namespace Dallazo.Core.Stats;

/// <summary>
/// Maps a session's <see cref="Anomaly"/>s to chart bar slot indices for annotation.
/// Slot = floor((capturedAt − sessionStartTime) / intervalSeconds);
/// slots outside [0, slotCount) are dropped.
///
/// <para>This is the pure core of the interval-specific annotations feature: the chart
/// only consumes the indices this produces, so the annotation semantics — which slot
/// each detected spike lands in — are testable here without any UI.</para>
/// </summary>
public static class IntervalAnnotationMapper
{
    /// <summary>
    /// Computes the annotation indices per resource from a session's detected anomalies.
    /// An empty input (or a non-positive slot count) returns empty index sets.
    /// </summary>
    /// <param name="anomalies">The session's persisted anomalies.</param>
    /// <param name="sessionStart">Session start time the bar slots are measured from.</param>
    /// <param name="intervalSeconds">The Intervals bar width in seconds.</param>
    /// <param name="slotCount">Number of bar slots available — indices must fall in [0, slotCount).</param>
    public static IntervalAnnotations Map(
        IReadOnlyList<Anomaly> anomalies,
        DateTimeOffset sessionStart,
        int intervalSeconds,
        int slotCount)
    {
        // An empty or null anomaly list, or no slots, yields four empty lists so the chart never
        // has to handle null.
        if (anomalies is null || anomalies.Count == 0 || slotCount <= 0)
        {
            return new IntervalAnnotations([], [], [], []);
        }
        // A non-positive bar width falls back to 60 seconds rather than dividing by zero or
        // flipping the sign of every slot.
        if (intervalSeconds <= 0) intervalSeconds = 60;

        // Sets absorb several anomalies falling in the same slot, so each bar gets at most one dot
        // per column.
        var cpu = new HashSet<int>();
        var ram = new HashSet<int>();
        var net = new HashSet<int>();
        var gpu = new HashSet<int>();

        foreach (var anomaly in anomalies)
        {
            var elapsedSeconds = (anomaly.CapturedAt - sessionStart).TotalSeconds;
            // Anomalies captured before the session start are skipped here, because the int cast
            // truncates toward zero and would put anything up to one interval early into slot 0.
            if (elapsedSeconds < 0) continue;

            // Truncation acts as floor for non-negative elapsed time: 125 seconds at a 60-second
            // width lands in slot 2.
            var slot = (int)(elapsedSeconds / intervalSeconds);
            if (slot < 0 || slot >= slotCount) continue;

            // Launch duration and launch peak CPU share the CPU column; metrics without a case are
            // dropped without error.
            switch (anomaly.Metric)
            {
                case AnomalyMetric.Cpu:
                case AnomalyMetric.LaunchDuration:
                case AnomalyMetric.LaunchPeakCpu:
                    cpu.Add(slot);
                    break;
                case AnomalyMetric.MemoryAvg:
                case AnomalyMetric.MemoryPeak:
                case AnomalyMetric.LaunchPeakMemory:
                    ram.Add(slot);
                    break;
                case AnomalyMetric.NetworkSent:
                case AnomalyMetric.NetworkReceived:
                    net.Add(slot);
                    break;
                case AnomalyMetric.GpuPercent:
                    gpu.Add(slot);
                    break;
            }
        }

        // Dedupe + sort ascending so the renderer (and snapshot tests) get a stable order.
        return new IntervalAnnotations(
            [.. cpu.OrderBy(static x => x)],
            [.. ram.OrderBy(static x => x)],
            [.. net.OrderBy(static x => x)],
            [.. gpu.OrderBy(static x => x)]);
    }

    /// <summary>
    /// Annotation indices grouped by the annotation column they belong to. Each list is
    /// sorted ascending and contains no duplicates.
    /// </summary>
    /// <param name="Cpu">Bar indices that carry a CPU annotation dot.</param>
    /// <param name="Ram">Bar indices that carry a RAM annotation dot.</param>
    /// <param name="Net">Bar indices that carry a Network annotation dot.</param>
    /// <param name="Gpu">Bar indices that carry a GPU annotation dot.</param>
    public sealed record IntervalAnnotations(
        IReadOnlyList<int> Cpu,
        IReadOnlyList<int> Ram,
        IReadOnlyList<int> Net,
        IReadOnlyList<int> Gpu);
}
