/*
 * Turns a session's per-interval resource snapshots into one normalized profile. Build first finds
 * where warm-up ends by sliding a window over CPU averages and taking the first window that is
 * flat by Mann-Kendall score or by range; every interval from there on forms the steady-state
 * slice. A slice of at least the minimum length is summarized by BuildFromSlice as reliable. A
 * slice between half and full minimum length may instead go to TryProject, which extrapolates
 * trending CPU and memory medians from Theil-Sen fits. Any other slice is summarized but marked
 * unreliable. All methods are static and share no state.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Stats;

public static class SteadyStateExtractor
{
    public static SessionNormalizedProfile Build(
        IReadOnlyList<SessionIntervalSnapshot> intervals,
        RegressionWeights weights)
    {
        if (intervals.Count == 0)
        {
            return SessionNormalizedProfile.Empty;
        }

        // The first snapshot's interval length is taken to hold for every interval. A non-positive
        // value falls back to 60 seconds, so the later divisions by slotSeconds never divide by
        // zero.
        var intervalSeconds = intervals[0].IntervalSeconds;
        if (intervalSeconds <= 0)
        {
            intervalSeconds = 60;
        }

        var startIndex = DetectWarmUpEnd(intervals, weights.SteadyStateRollingWindow);
        // Durations are interval counts times the slot length. For example, with 60-second slots
        // and warm-up ending at index 2 of 8, warm-up is 120 s and the steady state is 6
        // intervals, or 360 s.
        var warmUpSeconds = (double)startIndex * intervalSeconds;
        var actualCount = intervals.Count - startIndex;
        var actualSeconds = (double)actualCount * intervalSeconds;

        // The steady state is too short or has fewer than two points. With a 600 s minimum, the
        // 360 s above lands here, and because 360 ≥ 300 it may be projected.
        if (actualSeconds < weights.MinSteadyStateSeconds || actualCount < 2)
        {
            if (actualCount >= 2 && actualSeconds >= weights.MinSteadyStateSeconds / 2.0)
            {
                var projected = TryProject(intervals, startIndex, intervalSeconds, weights);
                if (projected != null)
                {
                    // TryProject leaves both durations at zero, so the measured values are filled
                    // in here.
                    return projected with { WarmUpSeconds = warmUpSeconds, SteadyStateSeconds = actualSeconds };
                }
            }

            // Either projection was not attempted or no series had a stable enough trend. The
            // profile is still built from what was observed, but it is marked unreliable.
            return BuildFromSlice(intervals, startIndex, intervalSeconds, warmUpSeconds, actualSeconds, false, false);
        }

        return BuildFromSlice(intervals, startIndex, intervalSeconds, warmUpSeconds, actualSeconds, true, false);
    }

    /// <summary>
    /// Returns the index of the first window whose CPU looks flat. It returns 0 when there are
    /// fewer intervals than the window size, so the whole session counts as steady. It returns
    /// intervals.Count when no window is flat, which leaves an empty steady-state slice.
    /// </summary>
    private static int DetectWarmUpEnd(IReadOnlyList<SessionIntervalSnapshot> intervals, int rollingWindow)
    {
        if (rollingWindow < 2)
        {
            rollingWindow = 3;
        }

        if (intervals.Count < rollingWindow)
        {
            return 0;
        }

        // Integer half of the window. A 3-slot window has 3 pairs and a threshold of 1, so three
        // strictly rising values (score 3) are not flat unless their spread is under 5 points.
        var flatThreshold = rollingWindow / 2;
        for (var start = 0; start <= intervals.Count - rollingWindow; start++)
        {
            var mkScore = MannKendallScore(intervals, start, rollingWindow, ivl => ivl.AvgCpuPercent);
            var range = WindowRange(intervals, start, rollingWindow, ivl => ivl.AvgCpuPercent);

            // Either test alone is enough. A window with fewer than two non-null CPU values has a
            // range of 0, so it always counts as flat.
            if (Math.Abs(mkScore) <= flatThreshold || range < 5.0)
            {
                return start;
            }
        }

        return intervals.Count;
    }

    /// <summary>
    /// Returns max minus min of the non-null selected values in the window. It returns 0 when fewer
    /// than two values are present.
    /// </summary>
    private static double WindowRange(
        IReadOnlyList<SessionIntervalSnapshot> intervals,
        int start,
        int count,
        Func<SessionIntervalSnapshot, double?> selector)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        var validCount = 0;

        for (var index = start; index < start + count; index++)
        {
            var value = selector(intervals[index]);
            if (value is double d)
            {
                if (d < min)
                {
                    min = d;
                }
                if (d > max)
                {
                    max = d;
                }
                validCount++;
            }
        }

        return validCount >= 2 ? max - min : 0.0;
    }

    /// <summary>
    /// Compares every ordered pair in the window: +1 when the later value is higher, −1 when it is
    /// lower. Ties and pairs with a null value add nothing, so the score lies between −n(n−1)/2 and
    /// +n(n−1)/2.
    /// </summary>
    private static int MannKendallScore(
        IReadOnlyList<SessionIntervalSnapshot> intervals,
        int start,
        int count,
        Func<SessionIntervalSnapshot, double?> selector)
    {
        var score = 0;
        for (var i = start; i < start + count; i++)
        {
            var vi = selector(intervals[i]);
            if (vi is not double vVal)
            {
                continue;
            }

            for (var j = i + 1; j < start + count; j++)
            {
                var vj = selector(intervals[j]);
                if (vj is not double vjVal)
                {
                    continue;
                }

                if (vjVal > vVal)
                {
                    score++;
                }
                else if (vjVal < vVal)
                {
                    score--;
                }
            }
        }

        return score;
    }

    /// <summary>
    /// Summarizes the slice from startIndex to the end. CPU and memory keep only non-null readings,
    /// while network and disk add one entry per interval with missing parts counted as 0.
    /// </summary>
    private static SessionNormalizedProfile BuildFromSlice(
        IReadOnlyList<SessionIntervalSnapshot> intervals,
        int startIndex,
        int slotSeconds,
        double warmUpSeconds,
        double steadyStateSeconds,
        bool isReliable,
        bool isProjected)
    {
        var cpuSeries = new List<double>();
        var memSeries = new List<double>();
        var netSeries = new List<double>();
        var diskSeries = new List<double>();

        for (var i = startIndex; i < intervals.Count; i++)
        {
            var ivl = intervals[i];
            if (ivl.AvgCpuPercent is double cpu)
            {
                cpuSeries.Add(cpu);
            }

            if (ivl.AvgMemoryBytes is long ram)
            {
                memSeries.Add(ram);
            }

            netSeries.Add((ivl.AvgNetSentBps ?? 0) + (ivl.AvgNetReceivedBps ?? 0));
            diskSeries.Add((ivl.AvgDiskReadBps ?? 0) + (ivl.AvgDiskWriteBps ?? 0));
        }

        var medCpu = cpuSeries.Count > 0 ? (double?)RobustStats.Median(cpuSeries) : null;
        var p95Cpu = cpuSeries.Count > 0 ? (double?)RobustStats.Percentile(cpuSeries, 0.95) : null;
        var madCpu = cpuSeries.Count > 0 ? (double?)RobustStats.Mad(cpuSeries) : null;

        // Memory statistics are computed over doubles and then truncated to long.
        var medMem = memSeries.Count > 0 ? (long?)RobustStats.Median(memSeries) : null;
        var p95Mem = memSeries.Count > 0 ? (long?)RobustStats.Percentile(memSeries, 0.95) : null;
        var madMem = memSeries.Count > 0 ? (long?)RobustStats.Mad(memSeries) : null;

        var medNet = netSeries.Count > 0 ? (double?)RobustStats.Median(netSeries) : null;
        // Network and disk series have one entry per interval, so they are empty only when the
        // slice is empty.
        var medDisk = diskSeries.Count > 0 ? (double?)RobustStats.Median(diskSeries) : null;

        var cpuSlopeMin = SlopePerMinute(cpuSeries, slotSeconds);
        var memSlopeMin = SlopePerMinute(memSeries, slotSeconds);

        var signature = ComputeWorkloadSignature(medCpu, medMem);

        return new SessionNormalizedProfile(
            warmUpSeconds,
            steadyStateSeconds,
            isReliable,
            isProjected,
            medCpu,
            p95Cpu,
            madCpu,
            medMem,
            p95Mem,
            madMem,
            medNet,
            medDisk,
            cpuSlopeMin,
            memSlopeMin,
            signature);
    }

    /// <summary>
    /// Theil-Sen slope per slot rescaled to per minute. For example, with 30 s slots a slope of 0.5
    /// per slot becomes 1.0 per minute. Fewer than two values give null.
    /// </summary>
    private static double? SlopePerMinute(IReadOnlyList<double> values, int slotSeconds)
    {
        if (values.Count < 2)
        {
            return null;
        }

        var slope = RobustStats.TheilSen(values).Slope;
        return slope * (60.0 / slotSeconds);
    }

    /// <summary>
    /// Sum of two log10 terms, each with inputs below 1 raised to 1. For example, a CPU of 9 %
    /// gives log10(10) = 1 and 99 MB gives log10(100) = 2, for a signature of 3. A null CPU adds 0,
    /// while a null memory still adds log10(2) ≈ 0.301.
    /// </summary>
    private static double ComputeWorkloadSignature(double? medCpu, long? medRam)
    {
        var cpuFactor = medCpu.HasValue ? Math.Log10(Math.Max(1.0, medCpu.Value) + 1.0) : 0.0;
        var ramMb = (medRam ?? 0) / (1024.0 * 1024.0);
        var ramFactor = Math.Log10(Math.Max(1.0, ramMb) + 1.0);
        return cpuFactor + ramFactor;
    }

    private static SessionNormalizedProfile? TryProject(
        IReadOnlyList<SessionIntervalSnapshot> intervals,
        int startIndex,
        int slotSeconds,
        RegressionWeights weights)
    {
        var cpuSeries = new List<double>();
        var memSeries = new List<double>();

        for (var i = startIndex; i < intervals.Count; i++)
        {
            var ivl = intervals[i];
            if (ivl.AvgCpuPercent is double cpu)
            {
                cpuSeries.Add(cpu);
            }

            if (ivl.AvgMemoryBytes is long ram)
            {
                memSeries.Add(ram);
            }
        }

        // Projection needs at least two points in both the CPU and memory series, even if only one
        // of them ends up with a fit.
        if (cpuSeries.Count < 2 || memSeries.Count < 2)
        {
            return null;
        }

        var cpuFit = FitOrNull(cpuSeries, weights.ProjectionMinStability);
        var memFit = FitOrNull(memSeries, weights.ProjectionMinStability);

        if (cpuFit == null && memFit == null)
        {
            return null;
        }

        // The projection point is three times the observed length, capped at slot 20. For example,
        // 4 points project to slot 12 and 8 points project to slot 20. Slots count from the start
        // of the slice, matching the fit's indexing.
        var targetSlot = Math.Min(cpuSeries.Count * 3, 20);
        // A series without an accepted fit falls back to its plain observed median.
        var medCpu = cpuFit != null
            ? (double?)ProjectMedian(cpuSeries, cpuFit, targetSlot)
            : (cpuSeries.Count > 0 ? (double?)RobustStats.Median(cpuSeries) : null);
        var medMem = memFit != null
            ? (double?)ProjectMedian(memSeries, memFit, targetSlot)
            : (memSeries.Count > 0 ? (double?)RobustStats.Median(memSeries) : null);

        var p95Cpu = cpuSeries.Count > 0 ? (double?)RobustStats.Percentile(cpuSeries, 0.95) : null;
        var madCpu = cpuSeries.Count > 0 ? (double?)RobustStats.Mad(cpuSeries) : null;
        var p95Mem = memSeries.Count > 0 ? (long?)RobustStats.Percentile(memSeries, 0.95) : null;
        var madMem = memSeries.Count > 0 ? (long?)RobustStats.Mad(memSeries) : null;

        var netSeries = new List<double>();
        var diskSeries = new List<double>();
        for (var i = startIndex; i < intervals.Count; i++)
        {
            var ivl = intervals[i];
            netSeries.Add((ivl.AvgNetSentBps ?? 0) + (ivl.AvgNetReceivedBps ?? 0));
            diskSeries.Add((ivl.AvgDiskReadBps ?? 0) + (ivl.AvgDiskWriteBps ?? 0));
        }

        var medNet = netSeries.Count > 0 ? (double?)RobustStats.Median(netSeries) : null;
        var medDisk = diskSeries.Count > 0 ? (double?)RobustStats.Median(diskSeries) : null;

        var cpuSlopeMin = cpuFit?.SlopePerMinute(slotSeconds);
        var memSlopeMin = memFit?.SlopePerMinute(slotSeconds);

        var signature = ComputeWorkloadSignature(medCpu, medMem is double d ? (long)d : null);

        // Durations are zero here and replaced by Build. A projected profile is always flagged
        // both reliable and projected.
        return new SessionNormalizedProfile(
            0.0,
            0.0,
            IsReliable: true,
            IsProjected: true,
            medCpu,
            p95Cpu,
            madCpu,
            medMem is double md ? (long)md : null,
            p95Mem,
            madMem,
            medNet,
            medDisk,
            cpuSlopeMin,
            memSlopeMin,
            signature);
    }

    /// <summary>
    /// Fits a Theil-Sen line against list position, then checks how far the values scatter around
    /// it. It returns null when the residual spread or the slope is zero, or when the slope is
    /// small relative to the scatter.
    /// </summary>
    private static TheilSenFit? FitOrNull(IReadOnlyList<double> values, double minStability)
    {
        if (values.Count < 2)
        {
            return null;
        }

        var (slope, intercept) = RobustStats.TheilSen(values);

        var residuals = new double[values.Count];
        for (var index = 0; index < values.Count; index++)
        {
            residuals[index] = values[index] - (intercept + slope * index);
        }

        var residualMad = RobustStats.Mad(residuals);

        if (residualMad <= 0.0 || Math.Abs(slope) <= 0.0)
        {
            return null;
        }

        var stability = Math.Abs(slope) / residualMad;
        // The required slope-to-scatter ratio is the inverse of minStability, with minStability
        // floored at 0.01. A minStability of 0.5 needs a ratio of at least 2; 0.01 or less needs
        // at least 100.
        if (stability < 1.0 / Math.Max(0.01, minStability))
        {
            return null;
        }

        return new TheilSenFit(slope, intercept, residualMad);
    }

    /// <summary>
    /// Evaluates the fitted line at targetSlot, then clamps the result to the observed range
    /// widened by two residual spreads on each side. For example, observed 10–20 with a spread of 1
    /// allows 8–22.
    /// </summary>
    private static double ProjectMedian(
        IReadOnlyList<double> values,
        TheilSenFit fit,
        int targetSlot)
    {
        var projected = fit.Intercept + fit.Slope * targetSlot;

        var observedMin = double.PositiveInfinity;
        var observedMax = double.NegativeInfinity;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] < observedMin)
            {
                observedMin = values[i];
            }
            if (values[i] > observedMax)
            {
                observedMax = values[i];
            }
        }

        var maxAllowed = observedMax + 2.0 * fit.ResidualMad;
        // The lower bound never goes below zero, so a falling trend cannot project a negative
        // median.
        var minAllowed = Math.Max(0.0, observedMin - 2.0 * fit.ResidualMad);
        if (projected > maxAllowed)
        {
            projected = maxAllowed;
        }
        if (projected < minAllowed)
        {
            projected = minAllowed;
        }

        return projected;
    }

    private sealed record TheilSenFit(double Slope, double Intercept, double ResidualMad)
    {
        /// <summary>
        /// Uses the same per-slot to per-minute conversion as the static SlopePerMinute.
        /// </summary>
        public double SlopePerMinute(int slotSeconds) => Slope * (60.0 / slotSeconds);
    }
}
