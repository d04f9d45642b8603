using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dallazo.Desktop.Converters;

/// <summary>
/// Turns the brush keys that view models hold as strings ("SuccessBrush", "ErrorSoftBrush", ...)
/// into the brush of the current theme. An unknown key gives no brush.
/// </summary>
public sealed class BrushKeyConverter : IValueConverter
{
    public static BrushKeyConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string { Length: > 0 } key
        && Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var resource)
        && resource is IBrush brush
            ? brush
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
