using Avalonia;

namespace Dallazo.Desktop.Localization;

/// <summary>
/// Resolves string resources from the app-level resource dictionary. Used by ViewModels and
/// computed properties — XAML uses the equivalent <c>{DynamicResource key}</c> markup so that
/// switching languages refreshes bindings without an explicit hook.
/// </summary>
public static class Loc
{
    /// <summary>Return the localised string for <paramref name="key"/>, or <paramref name="key"/> itself if not found.</summary>
    public static string Get(string key)
        => Application.Current is { } app
           && app.Resources.TryGetResource(key, app.ActualThemeVariant, out var value)
           && value is string text
            ? text
            : key;
}
