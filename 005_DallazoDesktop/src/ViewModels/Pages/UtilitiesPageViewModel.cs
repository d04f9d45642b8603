/*
 * Backs the utilities landing page. Two commands open detail pages, and one turns the gaming
 * overlay's monitoring on or off. The monitoring flag is read live from the overlay controller,
 * which stays the single owner of that state.
 */
using Dallazo.Desktop.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Page landing pour la section "Utilitaires" — commandes qui pointent vers
/// les pages détaillées et activent le monitoring global.
/// </summary>
public sealed partial class UtilitiesPageViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;
    private readonly GamingOverlayController _overlay;
    private readonly IServiceProviderAccessor _services;

    public UtilitiesPageViewModel(INavigationService navigation, GamingOverlayController overlay, IServiceProviderAccessor services)
    {
        _navigation = navigation;
        _overlay = overlay;
        _services = services;
        // Bound views learn of overlay changes made from anywhere only through this relay.
        _overlay.StateChanged += (_, _) => OnPropertyChanged(nameof(IsGlobalMonitoringActive));
    }

    public bool IsGlobalMonitoringActive => _overlay.IsActive;

    [RelayCommand]
    private void OpenSystemInformation() => _navigation.NavigateTo<SystemInformationPageViewModel>();

    [RelayCommand]
    private void ToggleGlobalMonitoring() => _overlay.Toggle();

    [RelayCommand]
    private void OpenToolchains() => _navigation.NavigateTo(_services.Services.GetRequiredService<ToolchainPageViewModel>());
}
