using System;
using Microsoft.Extensions.DependencyInjection;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Single source of truth for the currently displayed page. ViewModel-first navigation: pages are
/// resolved from DI by their ViewModel type.
/// </summary>
/// <remarks>
/// <see cref="ServiceProviderServiceExtensions.GetRequiredService"/> throws <see cref="InvalidOperationException"/>
/// if <typeparamref name="TViewModel"/> is not registered.
/// </remarks>
public sealed class NavigationService(IServiceProvider services) : INavigationService
{
    private readonly IServiceProvider _services = services ?? throw new ArgumentNullException(nameof(services));
    private ViewModelBase? _current;

    public ViewModelBase? CurrentPage => _current;

    public event EventHandler<ViewModelBase>? CurrentPageChanged;

    public void NavigateTo<TViewModel>() where TViewModel : ViewModelBase
    {
        // Instance lifetime follows the DI registration. A transient page is new on every call, so
        // the repeat check below only catches shared instances.
        NavigateTo(_services.GetRequiredService<TViewModel>());
    }

    public void NavigateTo(ViewModelBase page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Navigating to the page already shown raises no event, so subscribers do not rebuild the
        // same view.
        if (ReferenceEquals(_current, page))
            return;

        _current = page;
        CurrentPageChanged?.Invoke(this, page);
    }
}
