/*
 * Turns each resource snapshot into anomaly records by passing its metrics through seven
 * per-metric spike detectors and one memory drift detector. When a detector reports a fire, its
 * LastFire values are read back and packaged into an Anomaly with a readable comparison text and a
 * JSON details payload. Detector state lives in the instance, and the factory builds one instance
 * per session, so baselines never mix between sessions. Callers feed Observe once per sample and
 * call OnLaunchPhaseEnded when launch ends, which restarts drift calibration from post-launch
 * samples.
 */
using System.Globalization;
using System.Text.Json;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Pro.Detection;

internal sealed class AnomalyOrchestrator : IAnomalyDetector
{
    /// <summary>
    /// Stamped onto every anomaly this instance builds.
    /// </summary>
    private readonly Guid _sessionId;
    private readonly Guid _projectId;
    private readonly SpikeDetector _cpu;
    private readonly SpikeDetector _memory;
    private readonly SpikeDetector _diskRead;
    private readonly SpikeDetector _diskWrite;
    private readonly SpikeDetector _netSent;
    private readonly SpikeDetector _netRecv;
    private readonly SpikeDetector _gpu;
    private readonly DriftDetector _memoryDrift;

    public AnomalyOrchestrator(Guid sessionId, Guid projectId)
    {
        _sessionId = sessionId;
        _projectId = projectId;

        // CPU and GPU use the same settings, with the floor in percent units.
        _cpu = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 15.0,
            HoldSamples = 2,
            CooldownSamples = 30,
        });
        // Floor here is 50 × 1024 × 1024 = 52,428,800 bytes, with a hold of 3 samples and a
        // cooldown of WindowSize (60) samples rather than the 30 used by the other detectors.
        _memory = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 50.0 * 1024 * 1024,
            HoldSamples = 3,
            CooldownSamples = WindowSize,
        });
        // Both disk detectors use a floor of 1024 × 1024 = 1,048,576 bytes per second.
        _diskRead = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 1024.0 * 1024,
            HoldSamples = 2,
            CooldownSamples = 30,
        });
        _diskWrite = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 1024.0 * 1024,
            HoldSamples = 2,
            CooldownSamples = 30,
        });
        // Both network detectors use a floor of 256 × 1024 = 262,144 bytes per second.
        _netSent = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 256.0 * 1024,
            HoldSamples = 2,
            CooldownSamples = 30,
        });
        _netRecv = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 256.0 * 1024,
            HoldSamples = 2,
            CooldownSamples = 30,
        });
        _gpu = new SpikeDetector(WindowSize, new SpikeDetector.Config
        {
            ScoreThreshold = 3.0,
            AbsoluteFloor = 15.0,
            HoldSamples = 2,
            CooldownSamples = 30,
        });
        // The defaults give 60 warm-up samples, 0.5σ slack, a 5σ alarm and a 120-sample cooldown.
        _memoryDrift = new DriftDetector(DriftDetector.Config.Default);
    }

    /// <summary>
    /// Rolling-baseline length, in samples, that every spike detector is built with.
    /// </summary>
    public const int WindowSize = 60;

    public IReadOnlyList<Anomaly> Observe(ResourceSnapshot snapshot, bool isLaunchPhase)
    {
        // The list is created only when a detector fires, so a quiet sample returns the shared
        // empty array without allocating.
        List<Anomaly>? anomalies = null;

        // Each if stands alone, so every spike detector sees every sample and keeps its baseline
        // current even when another metric fires on the same sample.
        if (_cpu.Observe(snapshot.CpuPercent, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_cpu, AnomalyMetric.Cpu, snapshot.Timestamp,
                    FormatPercentComparison(_cpu.LastFireValue, _cpu.LastFireBaseline)));
        }
        if (_memory.Observe(snapshot.WorkingSetBytes, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_memory, AnomalyMetric.MemoryAvg, snapshot.Timestamp,
                    FormatBytesComparison(_memory.LastFireValue, _memory.LastFireBaseline)));
        }
        if (_diskRead.Observe(snapshot.DiskReadBytesPerSec, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_diskRead, AnomalyMetric.DiskRead, snapshot.Timestamp,
                    FormatBytesPerSecComparison(_diskRead.LastFireValue, _diskRead.LastFireBaseline)));
        }
        if (_diskWrite.Observe(snapshot.DiskWriteBytesPerSec, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_diskWrite, AnomalyMetric.DiskWrite, snapshot.Timestamp,
                    FormatBytesPerSecComparison(_diskWrite.LastFireValue, _diskWrite.LastFireBaseline)));
        }
        if (_netSent.Observe(snapshot.NetworkSentBytesPerSec, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_netSent, AnomalyMetric.NetworkSent, snapshot.Timestamp,
                    FormatBytesPerSecComparison(_netSent.LastFireValue, _netSent.LastFireBaseline)));
        }
        if (_netRecv.Observe(snapshot.NetworkReceivedBytesPerSec, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_netRecv, AnomalyMetric.NetworkReceived, snapshot.Timestamp,
                    FormatBytesPerSecComparison(_netRecv.LastFireValue, _netRecv.LastFireBaseline)));
        }
        // Because GpuSupported is checked first, the GPU detector receives no samples at all on
        // machines that report no GPU, and its baseline stays empty.
        if (snapshot.GpuSupported && _gpu.Observe(snapshot.GpuPercent, isLaunchPhase))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(
                BuildSpikeAnomaly(_gpu, AnomalyMetric.GpuPercent, snapshot.Timestamp,
                    FormatPercentComparison(_gpu.LastFireValue, _gpu.LastFireBaseline)));
        }

        // The launch flag is tested first, so the drift detector never sees launch samples; its
        // calibration starts only after OnLaunchPhaseEnded has reset it.
        if (!isLaunchPhase && _memoryDrift.Observe(snapshot.WorkingSetBytes))
        {
            (anomalies ??= new List<Anomaly>(1)).Add(BuildDriftAnomaly(snapshot.Timestamp));
        }

        // The cast gives both sides of ?? the same interface type.
        return anomalies ?? (IReadOnlyList<Anomaly>)Array.Empty<Anomaly>();
    }

    public void OnLaunchPhaseEnded()
    {
        // Calibration is wiped so the state the process was in during launch
        // does not become the new 'normal'.
        _memoryDrift.Reset();
    }

    /// <summary>
    /// Reads the detector's LastFire properties, so it must be called right after that detector's
    /// Observe returns true and before the detector sees another sample.
    /// </summary>
    private Anomaly BuildSpikeAnomaly(
        SpikeDetector detector,
        AnomalyMetric metric,
        DateTimeOffset capturedAt,
        string comparisonText)
    {
        // The JSON score is rounded to 2 decimals, while the Anomaly's Score field keeps full
        // precision.
        var details = new
        {
            Version = 2,
            Mode = "Spike",
            Score = Math.Round(detector.LastFireScore, 2),
            Value = detector.LastFireValue,
            Peak = detector.LastFirePeak,
            Baseline = detector.LastFireBaseline,
            Held = detector.LastFireHeldSamples,
        };
        // A score of 6.0 or higher is Critical, so 4.5 gives Warning and 6.0 gives Critical.
        var severity = detector.LastFireScore >= 6.0
            ? AnomalySeverity.Critical
            : AnomalySeverity.Warning;
        return new Anomaly(
            Id: Guid.NewGuid(),
            SessionId: _sessionId,
            ProjectId: _projectId,
            Kind: AnomalyKind.Spike,
            Metric: metric,
            CapturedAt: capturedAt,
            Severity: severity,
            Score: detector.LastFireScore,
            ObservedValue: detector.LastFireValue,
            BaselineValue: detector.LastFireBaseline,
            ComparisonText: comparisonText,
            PayloadJson: JsonSerializer.Serialize(details));
    }

    /// <summary>
    /// The baseline reported for drift is the calibrated Target, the warm-up mean, rather than a
    /// rolling value.
    /// </summary>
    private Anomaly BuildDriftAnomaly(DateTimeOffset capturedAt)
    {
        var details = new
        {
            Version = 1,
            Mode = "Drift",
            Score = Math.Round(_memoryDrift.LastFireScore, 2),
            Value = _memoryDrift.LastFireValue,
            Target = _memoryDrift.Target,
            Sigma = _memoryDrift.Sigma,
        };
        // Drift is a slow-burn signal (a leak over many minutes). A single sample crossing the
        // alarm level isn't enough to call it Critical; Warning communicates "watch this" while
        // preserving Critical for the bigger memory_spike detector.
        return new Anomaly(
            Id: Guid.NewGuid(),
            SessionId: _sessionId,
            ProjectId: _projectId,
            Kind: AnomalyKind.Drift,
            Metric: AnomalyMetric.MemoryAvg,
            CapturedAt: capturedAt,
            Severity: AnomalySeverity.Warning,
            Score: _memoryDrift.LastFireScore,
            ObservedValue: _memoryDrift.LastFireValue,
            BaselineValue: _memoryDrift.Target,
            ComparisonText: FormatBytesComparison(_memoryDrift.LastFireValue, _memoryDrift.Target),
            PayloadJson: JsonSerializer.Serialize(details));
    }

    /// <summary>
    /// For example, a value of 45 against a baseline of 15 gives a fraction of 2.0, rendered as
    /// "+200% over normal". A baseline of 0 or below prints only the raw value, for example "42.5%
    /// (no baseline)".
    /// </summary>
    private static string FormatPercentComparison(double value, double baseline)
    {
        if (baseline <= 0) return string.Format(CultureInfo.InvariantCulture, "{0:0.#}% (no baseline)", value);
        return FormatRelativeChange((value - baseline) / baseline) + " over normal";
    }

    private static string FormatBytesComparison(double value, double baseline)
    {
        // The value is cast to long before formatting, so fractional bytes are dropped.
        if (baseline <= 0) return string.Format(CultureInfo.InvariantCulture, "{0} (no baseline)", FormatBytes((long)value));
        return FormatRelativeChange((value - baseline) / baseline) + " over normal";
    }

    // Render a relative-change fraction (e.g. +4.2, +0.55, -0.93) as the percent (or "Nx") an
    // operator can read at a glance. ≥10× switches to integer-multiple wording so very large
    // jumps don't print as "+3860%".
    private static string FormatRelativeChange(double fraction)
    {
        // Guards against non-finite input, which would otherwise reach Math.Round and the
        // formatters.
        if (double.IsNaN(fraction) || double.IsInfinity(fraction)) return "—";
        var magnitude = Math.Abs(fraction);
        // For example, a fraction of 38.6 has a magnitude of at least 10 and prints as "+39×".
        if (magnitude >= 10) return (fraction >= 0 ? "+" : "-") + Math.Round(magnitude)
            .ToString("0", CultureInfo.InvariantCulture) + "×";
        // A fraction of 0.55 prints "+55%". For a negative fraction such as -0.93, the number
        // format supplies the minus sign itself, giving "-93%".
        var percent = fraction * 100.0;
        return percent >= 0
            ? string.Format(CultureInfo.InvariantCulture, "+{0:0}%", percent)
            : string.Format(CultureInfo.InvariantCulture, "{0:0}%", percent);
    }

    /// <summary>
    /// Rates use the same byte units as memory, with no per-second suffix in the text.
    /// </summary>
    private static string FormatBytesPerSecComparison(double value, double baseline)
    {
        return FormatBytesComparison(value, baseline);
    }

    /// <summary>
    /// Thresholds use 1024 steps, so 1,572,864 bytes prints "1.5 MB". MB and KB show one decimal
    /// and GB shows two.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
    }
}

/// <summary>
/// Creates a fresh orchestrator for each session, so every session starts with empty baselines.
/// </summary>
internal sealed class AnomalyOrchestratorFactory : IAnomalyDetectorFactory
{
    public IAnomalyDetector CreateForSession(Guid sessionId, Guid projectId)
        => new AnomalyOrchestrator(sessionId, projectId);
}
