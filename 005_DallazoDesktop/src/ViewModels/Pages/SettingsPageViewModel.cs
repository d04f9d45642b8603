using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Models;
using Dallazo.Core.Settings;
using Dallazo.Desktop.Localization;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Edits the <see cref="AppSettings"/> fields the program reads: look (theme, accent, language),
/// terminal shell, monitoring interval, tray, deleted-project retention, update check, GPU stats
/// and the overlay's look. Each change is saved at once through <see cref="SettingsService"/>,
/// whose <see cref="SettingsService.Changed"/> applies it (theme, strings, overlay). "Check now" runs
/// the update check whatever the toggle says.
/// </summary>
public sealed partial class SettingsPageViewModel : ViewModelBase
{
    private readonly SettingsService _settings;
    private readonly ILogger<SettingsPageViewModel> _logger;
    private readonly UpdateBannerViewModel _updateBanner;

    // The enum-backed choices are lists of localized items (in the view, or AccentChoices and
    // ShellChoices below), so they bind by index: ThemeMode, AccentTint, AppLanguage, ShellKind and
    // GamingOverlayStyle in declaration order.
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private int _accentIndex;
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private int _shellIndex;
    [ObservableProperty] private int _overlayStyleIndex;
    [ObservableProperty] private decimal? _monitoringIntervalSeconds;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private decimal? _deletedProjectRetentionDays;
    [ObservableProperty] private bool _autoUpdateCheckEnabled;
    [ObservableProperty] private bool _showGpuStats;
    [ObservableProperty] private double _gamingOverlayOpacity;
    [ObservableProperty] private double _overlayFontScalePercent;
    [ObservableProperty] private bool _gamingOverlayShowFps;
    [ObservableProperty] private string? _updateCheckResult;

    private bool _loading;

    /// <summary>The Accent and Shell choices, in AccentTint and ShellKind order.</summary>
    public IReadOnlyList<SettingsChoice> AccentChoices { get; } =
        [new("Settings_AccentBlue"), new("Settings_AccentSky"), new("Settings_AccentEmerald"), new("Settings_AccentOrange"), new("Settings_AccentRose"), new("Settings_AccentViolet")];
    public IReadOnlyList<SettingsChoice> ShellChoices { get; } =
        [new("Settings_ShellDefault"), new("cmd", false), new("ConPTY", false), new("Git Bash", false), new("PowerShell", false), new("WSL", false)];

    public SettingsPageViewModel(SettingsService settings, ILogger<SettingsPageViewModel> logger, UpdateBannerViewModel updateBanner)
    {
        _settings = settings;
        _logger = logger;
        _updateBanner = updateBanner;
        Load(settings.Current);
        LocalizationManager.LanguageChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            foreach (var choice in AccentChoices.Concat(ShellChoices)) choice.RefreshLocalization();
        });
    }

    private void Load(AppSettings s)
    {
        _loading = true;
        ThemeIndex = (int)s.Theme;
        AccentIndex = (int)s.AccentTint;
        LanguageIndex = (int)s.Language;
        ShellIndex = (int)s.PreferredShell;
        OverlayStyleIndex = (int)s.GamingOverlayStyle;
        MonitoringIntervalSeconds = (decimal)s.MonitoringInterval.TotalSeconds;
        MinimizeToTray = s.MinimizeToTray;
        DeletedProjectRetentionDays = s.DeletedProjectRetentionDays;
        AutoUpdateCheckEnabled = s.AutoUpdateCheckEnabled;
        ShowGpuStats = s.ShowGpuStats;
        GamingOverlayOpacity = s.GamingOverlayOpacity;
        OverlayFontScalePercent = s.OverlayFontScalePercent;
        GamingOverlayShowFps = s.GamingOverlayShowFps;
        _loading = false;
    }

    partial void OnThemeIndexChanged(int value) => Save(s => s with { Theme = (ThemeMode)value });
    partial void OnAccentIndexChanged(int value) => Save(s => s with { AccentTint = (AccentTint)value });
    partial void OnLanguageIndexChanged(int value) => Save(s => s with { Language = (AppLanguage)value });
    partial void OnShellIndexChanged(int value) => Save(s => s with { PreferredShell = (ShellKind)value });
    partial void OnOverlayStyleIndexChanged(int value) => Save(s => s with { GamingOverlayStyle = (GamingOverlayStyle)value });
    // A cleared box (null) is not saved.
    partial void OnMonitoringIntervalSecondsChanged(decimal? value) { if (value is { } v) Save(s => s with { MonitoringInterval = TimeSpan.FromSeconds((double)v) }); }
    partial void OnMinimizeToTrayChanged(bool value) => Save(s => s with { MinimizeToTray = value });
    partial void OnDeletedProjectRetentionDaysChanged(decimal? value) { if (value is { } v) Save(s => s with { DeletedProjectRetentionDays = (int)v }); }
    partial void OnAutoUpdateCheckEnabledChanged(bool value) => Save(s => s with { AutoUpdateCheckEnabled = value });
    partial void OnShowGpuStatsChanged(bool value) => Save(s => s with { ShowGpuStats = value });
    partial void OnGamingOverlayOpacityChanged(double value) => Save(s => s with { GamingOverlayOpacity = (int)Math.Round(value) });
    partial void OnOverlayFontScalePercentChanged(double value) => Save(s => s with { OverlayFontScalePercent = (int)Math.Round(value) });
    partial void OnGamingOverlayShowFpsChanged(bool value) => Save(s => s with { GamingOverlayShowFps = value });

    /// <summary>"Check now": the check made at start; a newer version also brings up the main window's banner.</summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        UpdateCheckResult = Loc.Get("Settings_UpdateChecking");
        var update = await _updateBanner.CheckAsync();
        UpdateCheckResult = update is null
            ? Loc.Get("Settings_UpdateNone")
            : string.Format(CultureInfo.CurrentCulture, Loc.Get("Update_AvailableFmt"), update.Version);
    }

    /// <summary>Saves one edit (not the values <see cref="Load"/> puts in place).</summary>
    private async void Save(Func<AppSettings, AppSettings> update)
    {
        if (_loading)
            return;
        try
        {
            await _settings.UpdateAsync(update);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving settings failed");
        }
    }
}

/// <summary>A choice of a Settings dropdown: a string key, read again after a language switch, or a name shown as it is.</summary>
public sealed class SettingsChoice(string keyOrName, bool isKey = true) : ObservableObject
{
    public string Label => isKey ? Loc.Get(keyOrName) : keyOrName;

    public void RefreshLocalization() => OnPropertyChanged(nameof(Label));
}
