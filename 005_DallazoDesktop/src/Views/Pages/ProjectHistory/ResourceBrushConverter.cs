using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dallazo.Desktop.Views.Pages.ProjectHistory;

/// <summary>
/// Turns the brush resource keys the history view model publishes (<c>…BrushKey</c>, e.g.
/// "WarningBrush") into the brush of the current theme; an unknown key gives no brush.
/// </summary>
public sealed class ResourceBrushConverter : IValueConverter
{
    public static ResourceBrushConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key && Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
