using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Services;

/// <summary>
/// The page shown in the main window's page host, and the way to change it.
/// </summary>
public interface INavigationService
{
    ViewModelBase? CurrentPage { get; }

    event EventHandler<ViewModelBase>? CurrentPageChanged;

    /// <summary>Shows the page registered for <typeparamref name="TViewModel"/>.</summary>
    void NavigateTo<TViewModel>() where TViewModel : ViewModelBase;

    /// <summary>Shows <paramref name="page"/>.</summary>
    void NavigateTo(ViewModelBase page);
}
