namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One bar of "Launch by method": how many launches a detection method settled, with the bar's
/// fraction of the largest count and the brush key of the method's family.
/// </summary>
public sealed class LaunchMethodRowViewModel
{
    public LaunchMethodRowViewModel(string label, int count, double fraction, string brushKey)
    {
        Label = label;
        Count = count;
        Fraction = fraction;
        BrushKey = brushKey;
    }

    public string Label { get; }
    public int Count { get; }
    public double Fraction { get; }
    public string BrushKey { get; }
}
