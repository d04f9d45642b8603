/*
 * Feeds synthetic one-per-second resource samples through a fresh per-session anomaly orchestrator
 * and collects whatever it reports. The CPU tests first fill one full window at 10 to 12 percent
 * and then add chosen values: a held jump yields one critical spike, and a single blip yields
 * nothing. Samples marked as launch phase produce nothing. A memory run calibrates for a minute
 * and then grows, raising drift only when the growth is non-zero.
 */
using Dallazo.Core.Models;
using Dallazo.Pro.Detection;

namespace Dallazo.Tests.Pro;

public sealed class AnomalyOrchestratorTests
{
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes.
    /// </summary>
    private const long Mb = 1024 * 1024;
    /// <summary>
    /// A fixed start makes every sample's timestamp deterministic: sample i is i seconds after it.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private static ResourceSnapshot Sample(int i, double cpu, long workingSet) =>
        new(Start.AddSeconds(i), cpu, workingSet, 0, 0, 0, 0, 0, 1, 10, 0, 0, cpu / 100);

    /// <summary>
    /// Feeds a full window of runtime samples at about 10% CPU, then the given CPU values.
    /// </summary>
    private static List<Anomaly> RunCpu(params double[] after)
    {
        var detector = new AnomalyOrchestratorFactory().CreateForSession(Guid.NewGuid(), Guid.NewGuid());
        var anomalies = new List<Anomaly>();
        var i = 0;
        // The window cycles 10, 11 and 12 percent, whose mean of 11 is the BaselineValue the spike
        // test expects.
        for (; i < AnomalyOrchestrator.WindowSize; i++)
            anomalies.AddRange(detector.Observe(Sample(i, 10 + i % 3, 200 * Mb), isLaunchPhase: false));
        foreach (var cpu in after)
            anomalies.AddRange(detector.Observe(Sample(i++, cpu, 200 * Mb), isLaunchPhase: false));
        return anomalies;
    }

    [Fact]
    public void HeldCpuJumpFiresOneSpike()
    {
        // Eight held samples from 80 to 85 percent: exactly one spike, with 85, the highest, as
        // ObservedValue.
        var anomalies = RunCpu(80, 85, 82, 84, 81, 83, 80, 85);

        var spike = Assert.Single(anomalies);
        Assert.Equal(AnomalyKind.Spike, spike.Kind);
        Assert.Equal(AnomalyMetric.Cpu, spike.Metric);
        Assert.Equal(AnomalySeverity.Critical, spike.Severity);
        Assert.Equal(11, spike.BaselineValue);
        Assert.Equal(85, spike.ObservedValue);
    }

    [Fact]
    public void OneSampleBlipFiresNothing()
    {
        // A lone 90 followed by values back at baseline must produce no anomaly.
        Assert.Empty(RunCpu(90, 10, 11, 12, 10, 11));
    }

    [Fact]
    public void SpikesDuringLaunchAreNotReported()
    {
        var detector = new AnomalyOrchestratorFactory().CreateForSession(Guid.NewGuid(), Guid.NewGuid());
        var anomalies = new List<Anomaly>();
        for (var i = 0; i < 100; i++)
            anomalies.AddRange(detector.Observe(Sample(i, i < 90 ? 10 + i % 3 : 90, 200 * Mb), isLaunchPhase: true));
        Assert.Empty(anomalies);
    }

    /// <summary>
    /// A minute of working set wobbling around 200 MB calibrates drift, then the given growth per
    /// sample runs for two minutes.
    /// </summary>
    private static List<Anomaly> RunMemory(long growthPerSample)
    {
        var detector = new AnomalyOrchestratorFactory().CreateForSession(Guid.NewGuid(), Guid.NewGuid());
        var anomalies = new List<Anomaly>();
        for (var i = 0; i < 180; i++)
        {
            // Growth starts at sample 60; with half a megabyte per sample, sample 179 is 119 × 0.5
            // = 59.5 MB above the start.
            var grown = i < 60 ? 0 : (i - 60) * growthPerSample;
            // i % 5 × 256 KiB adds a wobble of 0 to 1 MB (4 × 256 KiB) around 200 MB, so
            // calibration sees some noise.
            anomalies.AddRange(detector.Observe(Sample(i, 10, 200 * Mb + i % 5 * 256 * 1024 + grown), isLaunchPhase: false));
        }
        // Only drift anomalies are kept, so any spikes from the growth do not count.
        return anomalies.Where(a => a.Kind == AnomalyKind.Drift).ToList();
    }

    [Fact]
    public void SteadyMemoryGrowthRaisesDriftWarning()
    {
        var drift = RunMemory(growthPerSample: Mb / 2).First();

        Assert.Equal(AnomalyMetric.MemoryAvg, drift.Metric);
        Assert.Equal(AnomalySeverity.Warning, drift.Severity);
        Assert.True(drift.ObservedValue > drift.BaselineValue);
    }

    [Fact]
    public void FlatMemoryRaisesNoDrift()
    {
        Assert.Empty(RunMemory(growthPerSample: 0));
    }
}
