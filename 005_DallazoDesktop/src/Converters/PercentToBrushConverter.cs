using System.Globalization;
using Avalonia.Data.Converters;

namespace Dallazo.Desktop.Converters;

/// <summary>A load percentage as a colour: primary text below 50 %, warning to 80 %, error above.</summary>
public sealed class PercentToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var percent = value is double d ? d : 0;
        return BrushLookup.Find(percent >= 80 ? "ErrorBrush" : percent >= 50 ? "WarningBrush" : "TextPrimaryBrush");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
