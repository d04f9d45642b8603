using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop;

/// <summary>
/// Builds the view of a page view model by name: <c>Dallazo.Desktop.ViewModels.Pages.XViewModel</c>
/// is shown by <c>Dallazo.Desktop.Views.Pages.XView</c>.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var name = param.GetType().FullName!.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal);
        if (name.EndsWith("ViewModel", StringComparison.Ordinal))
            name = name[..^"Model".Length];

        var type = param.GetType().Assembly.GetType(name);
        // A page whose view lives in its own folder: Pages.XPageViewModel -> Pages.X.XView.
        if (type is null && name.EndsWith("PageView", StringComparison.Ordinal))
        {
            var stem = name[(name.LastIndexOf('.') + 1)..^"PageView".Length];
            type = param.GetType().Assembly.GetType($"{name[..name.LastIndexOf('.')]}.{stem}.{stem}View");
        }
        return type is not null
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "No view for " + param.GetType().Name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
