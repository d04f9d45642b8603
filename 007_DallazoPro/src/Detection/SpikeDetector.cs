namespace Dallazo.Pro.Detection;

// Robust spike detection on one metric series.
//
// Math: score = (value - median) / scale over a rolling window of the preceding samples, where
// scale = max(MAD·1.4826, AbsoluteFloor / ScoreThreshold). The scale floor means a score at the
// threshold is always at least AbsoluteFloor above the median, so a near-flat or idle baseline
// cannot turn a tiny excursion into a huge score. A spike fires once the score stays at or above
// ScoreThreshold for HoldSamples consecutive samples; a cooldown then keeps one event from firing
// again on every following sample.
internal sealed class SpikeDetector
{
    /// <summary>
    /// Thresholds for one metric; AbsoluteFloor is in the metric's own units.
    /// </summary>
    public readonly struct Config
    {
        public double ScoreThreshold { get; init; }
        public double AbsoluteFloor { get; init; }
        public int HoldSamples { get; init; }
        public int CooldownSamples { get; init; }
    }

    private readonly Config _config;
    private readonly RollingBaseline _baseline;
    private int _held;
    private double _heldPeak;
    private int _cooldownTicks;

    public SpikeDetector(int windowSize, Config config)
    {
        if (config.ScoreThreshold <= 0) throw new ArgumentOutOfRangeException(nameof(config), "ScoreThreshold must be > 0.");
        if (config.HoldSamples < 1) throw new ArgumentOutOfRangeException(nameof(config), "HoldSamples must be ≥ 1.");
        _config = config;
        _baseline = new RollingBaseline(windowSize);
    }

    public double LastFireScore { get; private set; }
    public double LastFireValue { get; private set; }
    public double LastFirePeak { get; private set; }
    public double LastFireBaseline { get; private set; }
    public int LastFireHeldSamples { get; private set; }

    public bool Observe(double value, bool isLaunchPhase)
    {
        // Launch samples are a startup transient: they neither fire nor enter the baseline, so
        // the launch load does not become the session's 'normal'.
        if (isLaunchPhase)
        {
            _held = 0;
            return false;
        }

        var fired = false;
        if (_cooldownTicks > 0)
        {
            _cooldownTicks--;
        }
        // Scoring starts once the window is full, so a handful of early samples can't pass for
        // a baseline.
        else if (_baseline.IsWarm)
        {
            var median = _baseline.Median();
            var scale = Math.Max(_baseline.MadScaled(), _config.AbsoluteFloor / _config.ScoreThreshold);
            var score = scale > 0 ? (value - median) / scale : 0;
            if (score >= _config.ScoreThreshold)
            {
                _heldPeak = _held == 0 ? value : Math.Max(_heldPeak, value);
                _held++;
                if (_held >= _config.HoldSamples)
                {
                    LastFireScore = score;
                    LastFireValue = value;
                    LastFirePeak = _heldPeak;
                    LastFireBaseline = median;
                    LastFireHeldSamples = _held;
                    _held = 0;
                    _cooldownTicks = _config.CooldownSamples;
                    fired = true;
                }
            }
            else _held = 0;
        }

        // Every runtime sample, spikes included, joins the window after scoring: a lasting level
        // change becomes the new normal by the time the cooldown ends.
        _baseline.Add(value);
        return fired;
    }
}
