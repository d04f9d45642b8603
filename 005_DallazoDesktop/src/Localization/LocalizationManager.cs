using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Dallazo.Core.Models;
using Dallazo.Core.Settings;

namespace Dallazo.Desktop.Localization;

/// <summary>
/// Swap the merged <see cref="ResourceInclude"/> dictionary that supplies localised strings to the
/// app, in response to a <see cref="AppLanguage"/> change. Default <see cref="AppLanguage.English"/>
/// is the project's reference language, so its dictionary is authoritative for completeness.
/// </summary>
public sealed class LocalizationManager
{
    /// <summary>Marker key written into every Strings.*.axaml so the manager can identify which ResourceInclude to swap.</summary>
    private const string MarkerKey = "__LocalizationMarker__";
    private const string MarkerValue = "Dallazo.Strings";

    /// <summary>
    /// Static, so listeners need no instance. It is raised only after the new dictionary is in
    /// place.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    private readonly SettingsService _settings;

    public LocalizationManager(SettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // This runs on every settings change, not only language changes, so the dictionary is
        // reloaded and swapped each time.
        _settings.Changed += (_, s) => Apply(s.Language);
    }

    /// <summary>Apply the current language setting to the application resources. Call once at startup.</summary>
    public void ApplyCurrent() => Apply(_settings.Current.Language);

    /// <summary>Set and persist a new language; the resulting <see cref="SettingsService.Changed"/> triggers Apply.</summary>
    public Task SwitchToAsync(AppLanguage language)
        => _settings.UpdateAsync(s => s with { Language = language });

    private static void Apply(AppLanguage language)
    {
        var app = Application.Current;
        if (app is null)
            return;

        // Any language other than French gets the English dictionary.
        var resourcePath = language switch
        {
            AppLanguage.French => new Uri("avares://DallazoMonitor/Strings/Strings.fr.axaml"),
            _ => new Uri("avares://DallazoMonitor/Strings/Strings.en.axaml")
        };

        ResourceInclude include;
        try
        {
            include = new ResourceInclude((Uri?)null) { Source = resourcePath };
            _ = include.Loaded; // force load — surfaces missing-file errors here, not at resolution time
        }
        catch
        {
            // Missing/malformed language file — keep whatever was active.
            return;
        }

        // Replace any previous marked ResourceInclude. Iterate in reverse so removal preserves
        // the indices we haven't visited yet.
        for (int i = app.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            // Only includes that carry the marker value are removed. Other merged dictionaries,
            // such as themes, are left alone.
            if (app.Resources.MergedDictionaries[i] is not ResourceInclude candidate)
                continue;

            var loaded = candidate.Loaded;
            if (loaded is not null
                && loaded.TryGetResource(MarkerKey, theme: null, out var markerValue)
                && markerValue is string mk
                && mk == MarkerValue)
            {
                app.Resources.MergedDictionaries.RemoveAt(i);
            }
        }

        // The new dictionary is appended even when none was removed, which covers the first call
        // at startup.
        app.Resources.MergedDictionaries.Add(include);
        // The sender is null because Apply is static.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
}
