using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Debounced threshold crossing detector for one polled metric.
/// A peak fires on the first sample where the metric exceeds the threshold for
/// the configured number of consecutive samples, then the detector cools down
/// before re-arming — a sustained hover at 94 °C yields one snapshot, not a
/// flood.
/// </summary>
/// <remarks>
/// Idle → Candidate (first over-threshold sample) → fire on reaching the
/// debounce count, or back to Idle if the metric drops first; Cooldown then
/// suppresses firing for a fixed sample count before re-arming — a sustained
/// hover beyond the debounce fires once, not on every tick. The debounce is an
/// absolute consecutive count, not a time span. Not thread-safe by itself:
/// callers must feed <see cref="Observe"/> from a single thread.
/// </remarks>
public sealed class PeakDetector
{
    /// <summary>Hard cap on peaks per session.</summary>
    public const int MaxSnapshotsPerSession = 10;

    private readonly PeakTriggerMetric _metric;
    private readonly double _threshold;
    private readonly int _debounceSamples;
    private readonly int _cooldownSamples;

    private DetectorState _state = DetectorState.Idle;
    private int _candidateTicks;
    private int _cooldownTicks;

    // Number of peaks fired so far; once it reaches the per-session cap the
    // detector stops firing.
    public int FireCount { get; private set; }

    public PeakTriggerMetric Metric => _metric;

    public double Threshold => _threshold;

    public int DebounceSamples => _debounceSamples;

    /// <param name="debounceSamples">
    /// Consecutive over-threshold samples required before firing.
    /// </param>
    /// <param name="cooldownSamples">
    /// Samples to wait, after a fire, before the detector re-arms.
    /// </param>
    public PeakDetector(
        PeakTriggerMetric metric,
        double threshold,
        int debounceSamples = 3,
        int cooldownSamples = 60)
    {
        // A debounce below 1 would make the count check meaningless, and a negative cooldown has
        // no meaning, so both are rejected up front.
        if (debounceSamples < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(debounceSamples));
        }
        if (cooldownSamples < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cooldownSamples));
        }

        _metric = metric;
        _threshold = threshold;
        _debounceSamples = debounceSamples;
        _cooldownSamples = cooldownSamples;
    }

    /// <summary>Feed one sample; returns a firing on the qualifying sample, else null.</summary>
    public PeakFiring? Observe(double value)
    {
        // Cooldown is checked before the cap and before the value is read, so every sample during
        // cooldown is swallowed whatever its value. Even with cooldownSamples 0, the first sample
        // after a fire decrements to -1, re-arms and still returns null.
        if (_state == DetectorState.Cooldown)
        {
            _cooldownTicks--;
            if (_cooldownTicks <= 0)
            {
                _state = DetectorState.Idle;
            }
            return null;
        }

        // Once the session cap is reached, the detector stays in Idle and never fires again. There
        // is no reset, so a new session needs a new detector.
        if (FireCount >= MaxSnapshotsPerSession)
        {
            return null;
        }

        // The comparison is strict: a value equal to the threshold counts as not over, and so does
        // NaN. Either one drops a candidate back to Idle.
        bool over = value > _threshold;
        switch (_state)
        {
            case DetectorState.Idle:
                if (over)
                {
                    _state = DetectorState.Candidate;
                    _candidateTicks = 1;
                }
                return null;

            case DetectorState.Candidate:
                if (!over)
                {
                    _state = DetectorState.Idle;
                    _candidateTicks = 0;
                    return null;
                }
                // The entering sample counted as 1, so with the default 3, over-threshold samples
                // at t1, t2 and t3 fire on t3.
                _candidateTicks++;
                if (_candidateTicks >= _debounceSamples)
                {
                    FireCount++;
                    // The firing is built before _candidateTicks is reset, so it reports the run
                    // length that qualified.
                    var firing = new PeakFiring(_metric, value, _threshold, _candidateTicks);
                    _state = DetectorState.Cooldown;
                    _cooldownTicks = _cooldownSamples;
                    _candidateTicks = 0;
                    return firing;
                }
                return null;

            default:
                return null;
        }
    }

    private enum DetectorState
    {
        Idle,
        Candidate,
        Cooldown,
    }
}
