namespace Dallazo.Pro.Detection;

// CUSUM on the memory series, detecting SUSTAINED upward drift relative to a calibrated
// baseline.
//
// Math: sHigh = max(0, sHigh + (value - target - slack)). When sHigh > alarm, fire and
// reset sHigh to 0 so the next alarm needs fresh evidence. Rule of thumb: slack = 0.5σ
// (the size of a shift we're willing to treat as noise), alarm = 5σ.
//
// Calibration is warm-up: the first `WarmUpSamples` after a Reset never alarm; they build
// the running mean and variance. Then the detector locks target/sigma at that resting
// state and watches for upward drift from there.
internal sealed class DriftDetector
{
    /// <summary>
    /// Validated in the DriftDetector constructor; an invalid combination throws there, not at
    /// first Observe.
    /// </summary>
    public readonly struct Config
    {
        public int WarmUpSamples { get; init; }
        public double AllowedSlackSigma { get; init; }
        public double AlarmSigma { get; init; }
        public double MinSigma { get; init; }
        public int CooldownSamples { get; init; }

        public static Config Default => new()
        {
            WarmUpSamples = 60,
            AllowedSlackSigma = 0.5,
            AlarmSigma = 5.0,
            MinSigma = 1.0,              // floor on sigma so a flat plateau still yields a non-zero alarm level
            CooldownSamples = 120,       // a leak generates one alarm, not one per sample
        };
    }

    private readonly Config _config;
    private int _warmCount;
    private double _warmMean;
    private double _warmM2;
    private bool _calibrated;
    private double _target;
    private double _sigma;
    private double _slack;     // absolute units = AllowedSlackSigma * Sigma
    private double _alarm;     // absolute units = AlarmSigma * Sigma
    private double _sHigh;     // CUSUM statistic
    private int _cooldownTicks;

    public DriftDetector(Config config)
    {
        if (config.WarmUpSamples < 4) throw new ArgumentOutOfRangeException(nameof(config), "WarmUpSamples must be ≥ 4.");
        if (config.AllowedSlackSigma < 0) throw new ArgumentOutOfRangeException(nameof(config), "AllowedSlackSigma must be ≥ 0.");
        if (config.AlarmSigma <= config.AllowedSlackSigma) throw new ArgumentOutOfRangeException(nameof(config), "AlarmSigma must exceed AllowedSlackSigma — otherwise every sample fires.");
        if (config.MinSigma <= 0) throw new ArgumentOutOfRangeException(nameof(config), "MinSigma must be > 0.");
        _config = config;
    }

    public bool IsCalibrated => _calibrated;
    public double Target => _target;
    public double Sigma => _sigma;
    public double CurrentSHigh => _sHigh;
    public double LastFireScore { get; private set; }
    public double LastFireBaseline { get; private set; }
    public double LastFireValue { get; private set; }
    public int FireCount { get; private set; }

    public void Reset()
    {
        _warmCount = 0;
        _warmMean = 0;
        _warmM2 = 0;
        _calibrated = false;
        _target = 0;
        _sigma = 0;
        _slack = 0;
        _alarm = 0;
        _sHigh = 0;
        _cooldownTicks = 0;
    }

    public bool Observe(double value)
    {
        // The countdown runs on every sample, including warm-up ones, so cooldown is measured in
        // samples, not in alarm-checked samples.
        if (_cooldownTicks > 0) _cooldownTicks--;

        if (!_calibrated)
        {
            _warmCount++;
            // Welford's online mean/variance: numerically stable without storing the warm-up
            // samples.
            var delta = value - _warmMean;
            _warmMean += delta / _warmCount;
            var delta2 = value - _warmMean;
            _warmM2 += delta * delta2;
            if (_warmCount >= _config.WarmUpSamples)
            {
                _target = _warmMean;
                // Sample variance (n−1). Example: values 100,102,98,100 give mean 100, M2 8,
                // variance 8/3, sigma ≈1.63.
                var variance = _warmCount > 1 ? _warmM2 / (_warmCount - 1) : 0;
                // MinSigma keeps slack and alarm above zero when warm-up values are all identical.
                _sigma = Math.Max(_config.MinSigma, Math.Sqrt(variance));
                _slack = _config.AllowedSlackSigma * _sigma;
                _alarm = _config.AlarmSigma * _sigma;
                _calibrated = true;
                _sHigh = 0;
            }
            // The sample that completes calibration is never scored.
            return false;
        }

        if (_cooldownTicks > 0) return false;

        var excess = value - _target - _slack;
        _sHigh = Math.Max(0, _sHigh + excess);

        if (_sHigh > _alarm)
        {
            // Score is how far past the alarm level the sum got; the divisor is at least 1 so a
            // tiny alarm cannot inflate it.
            LastFireScore = _sHigh / Math.Max(1, _alarm);
            LastFireBaseline = _target;
            LastFireValue = value;
            FireCount++;
            // Clearing the sum and starting cooldown means a steady leak needs 120 more samples
            // and fresh excess before the next alarm.
            _sHigh = 0;
            _cooldownTicks = _config.CooldownSamples;
            return true;
        }
        return false;
    }
}
