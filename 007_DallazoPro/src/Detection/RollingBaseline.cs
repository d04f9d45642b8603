using Dallazo.Core.Stats;

namespace Dallazo.Pro.Detection;

/// <summary>
/// The last <c>capacity</c> samples of one metric; the oldest sample drops out once the window is
/// full. Median and MAD come from Core's RobustStats over whatever the window holds.
/// </summary>
internal sealed class RollingBaseline
{
    private readonly double[] _values;
    private int _next;
    private int _count;

    public RollingBaseline(int capacity)
        => _values = new double[capacity];

    /// <summary>
    /// True once the window is full; until then the statistics rest on fewer samples.
    /// </summary>
    public bool IsWarm => _count == _values.Length;

    public void Add(double value)
    {
        // Ring buffer: the new sample overwrites the oldest one. Order does not matter to the
        // median or the MAD.
        _values[_next] = value;
        _next = (_next + 1) % _values.Length;
        if (_count < _values.Length) _count++;
    }

    public double Median() => RobustStats.Median(Window());

    /// <summary>
    /// MAD already scaled by 1.4826, so it reads like a standard deviation.
    /// </summary>
    public double MadScaled() => RobustStats.Mad(Window());

    private ArraySegment<double> Window() => new(_values, 0, _count);
}
