/*
 * Holds the main window's sidebar state and mirrors the navigation service's current page.
 * ActiveEntry names the highlighted sidebar entry and drives six Is*Active flags. It is set both
 * by the GoTo commands and by the CurrentPageChanged handler, which maps top-level page types to
 * entries. The sidebar's collapsed state is loaded from settings at construction and saved again
 * on each toggle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Settings;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels.Pages;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The main window: the sidebar's entries (collapsible, as <c>AppSettings.IsSidebarCollapsed</c>
/// says), the page host showing <see cref="INavigationService.CurrentPage"/> and the update banner above it.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;
    private readonly SettingsService _settings;

    /// <summary>
    /// Each change re-raises all six Is*Active flags, so only the matching entry stays highlighted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDashboardActive), nameof(IsProjectsActive), nameof(IsStatsActive),
        nameof(IsUtilitiesActive), nameof(IsLicenseActive), nameof(IsSettingsActive))]
    private string _activeEntry = "Dashboard";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    private bool _isSidebarCollapsed;

    public MainWindowViewModel(INavigationService navigation, SettingsService settings, UpdateBannerViewModel updateBanner)
    {
        _navigation = navigation;
        _settings = settings;
        UpdateBanner = updateBanner;
        // The backing field is set directly, so loading the saved state raises no change
        // notification during construction.
        _isSidebarCollapsed = settings.Current.IsSidebarCollapsed;
        // Every page change re-raises CurrentPage so the host swaps its content. ActiveEntry
        // changes only when the new page maps to an entry.
        _navigation.CurrentPageChanged += (_, page) =>
        {
            OnPropertyChanged(nameof(CurrentPage));
            // A top-level page marks its own entry; a sub-page (monitor, history, ...) keeps the
            // entry it was opened from.
            if (EntryOf(page) is { } entry)
                ActiveEntry = entry;
        };
    }

    public ViewModelBase? CurrentPage => _navigation.CurrentPage;

    public UpdateBannerViewModel UpdateBanner { get; }

    /// <summary>
    /// Collapsed width 64, expanded 220. IsSidebarCollapsed re-raises this on every change.
    /// </summary>
    public double SidebarWidth => IsSidebarCollapsed ? 64 : 220;

    public bool IsDashboardActive => ActiveEntry == "Dashboard";
    public bool IsProjectsActive => ActiveEntry == "Projects";
    public bool IsStatsActive => ActiveEntry == "Stats";
    public bool IsUtilitiesActive => ActiveEntry == "Utilities";
    public bool IsLicenseActive => ActiveEntry == "License";
    public bool IsSettingsActive => ActiveEntry == "Settings";

    [RelayCommand]
    private Task ToggleSidebar()
    {
        // The state flips in the UI first, then the new value is saved.
        IsSidebarCollapsed = !IsSidebarCollapsed;
        // The value is copied to a local so the settings lambda captures the state at the moment
        // of this toggle.
        var collapsed = IsSidebarCollapsed;
        // Stores a copy of the current settings with only the collapsed flag changed.
        return _settings.UpdateAsync(s => s with { IsSidebarCollapsed = collapsed });
    }

    [RelayCommand]
    private void GoToDashboard() => Open("Dashboard", () => _navigation.NavigateTo<DashboardPageViewModel>());

    [RelayCommand]
    private void GoToProjects() => Open("Projects", () => _navigation.NavigateTo<ProjectsPageViewModel>());

    [RelayCommand]
    private void GoToStats() => Open("Stats", () => _navigation.NavigateTo<StatsPageViewModel>());

    [RelayCommand]
    private void GoToUtilities() => Open("Utilities", () => _navigation.NavigateTo<UtilitiesPageViewModel>());

    [RelayCommand]
    private void GoToLicense() => Open("License", () => _navigation.NavigateTo<LicensePageViewModel>());

    [RelayCommand]
    private void GoToSettings() => Open("Settings", () => _navigation.NavigateTo<SettingsPageViewModel>());

    /// <summary>
    /// The entry is set after navigate() returns, so the clicked entry is marked whatever the
    /// page's type maps to.
    /// </summary>
    private void Open(string entry, Action navigate)
    {
        navigate();
        ActiveEntry = entry;
    }

    /// <summary>
    /// Matches on the page type's name as a string. A type outside these six gives null, and the
    /// previous entry stays marked.
    /// </summary>
    private static string? EntryOf(ViewModelBase page) => page.GetType().Name switch
    {
        "DashboardPageViewModel" => "Dashboard",
        "ProjectsPageViewModel" => "Projects",
        "StatsPageViewModel" => "Stats",
        "UtilitiesPageViewModel" => "Utilities",
        "LicensePageViewModel" => "License",
        "SettingsPageViewModel" => "Settings",
        _ => null,
    };
}
