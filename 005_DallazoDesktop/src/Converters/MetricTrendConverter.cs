using System.Globalization;
using Avalonia.Data.Converters;
using Dallazo.Core.Stats;

namespace Dallazo.Desktop.Converters;

/// <summary>
/// A metric's <see cref="DeltaTrend"/> as its marker: the glyph name with the parameter "icon",
/// the colour with "brush". Rising load is the warning colour, falling the success colour.
/// </summary>
public sealed class MetricTrendConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var trend = value is DeltaTrend t ? t : DeltaTrend.Unknown;
        if (parameter as string == "brush")
        {
            return BrushLookup.Find(trend switch
            {
                DeltaTrend.Up => "WarningBrush",
                DeltaTrend.Down => "SuccessBrush",
                _ => "TextMutedBrush"
            });
        }
        return trend switch
        {
            DeltaTrend.Up => "fa-solid fa-arrow-trend-up",
            DeltaTrend.Down => "fa-solid fa-arrow-trend-down",
            DeltaTrend.Flat => "fa-solid fa-minus",
            _ => string.Empty
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
