using System.Globalization;
using Avalonia.Data.Converters;
using Dallazo.Core.Models;

namespace Dallazo.Desktop.Converters;

/// <summary>
/// An <see cref="AnomalySeverity"/> as its colour: error for critical, warning for warning, accent
/// for info. The parameter "soft" gives the faint fill of the same colour.
/// </summary>
public sealed class AnomalySeverityToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value switch
        {
            AnomalySeverity.Critical => "Error",
            AnomalySeverity.Warning => "Warning",
            _ => "Accent"
        };
        return BrushLookup.Find(parameter as string == "soft" ? key + "SoftBrush" : key + "Brush");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
