using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Dallazo.Desktop.Converters;

/// <summary>
/// A grid column that is present when true (one star) and collapsed when false (zero width), so
/// the cards beside it share the row.
/// </summary>
public sealed class BoolToStarGridLengthConverter : IValueConverter
{
    public static BoolToStarGridLengthConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
