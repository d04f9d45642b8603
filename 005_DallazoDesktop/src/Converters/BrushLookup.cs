using Avalonia;
using Avalonia.Media;

namespace Dallazo.Desktop.Converters;

/// <summary>Theme brushes by key for the converters, from the application's current theme variant.</summary>
internal static class BrushLookup
{
    public static IBrush Find(string key)
        => Application.Current is { } app
           && app.TryGetResource(key, app.ActualThemeVariant, out var value)
           && value is IBrush brush
            ? brush
            : Brushes.Gray;
}
