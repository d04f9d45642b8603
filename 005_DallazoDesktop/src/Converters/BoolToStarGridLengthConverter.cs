using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Dallazo.Desktop.Converters;

/// <summary>
/// <c>true</c> gives a star row or column (weight from the parameter, 1 by default); <c>false</c>
/// collapses it to zero width, so its neighbours share the space.
/// </summary>
public sealed class BoolToStarGridLengthConverter : IValueConverter
{
    public static readonly BoolToStarGridLengthConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var weight = parameter is not null && double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 1;
        return value is true ? new GridLength(weight, GridUnitType.Star) : new GridLength(0, GridUnitType.Pixel);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
