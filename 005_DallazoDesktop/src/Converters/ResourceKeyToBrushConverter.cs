using System.Globalization;
using Avalonia.Data.Converters;

namespace Dallazo.Desktop.Converters;

/// <summary>A theme brush key held by a view model (e.g. "ErrorSoftBrush") as the brush it names.</summary>
public sealed class ResourceKeyToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BrushLookup.Find(value as string ?? string.Empty);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
