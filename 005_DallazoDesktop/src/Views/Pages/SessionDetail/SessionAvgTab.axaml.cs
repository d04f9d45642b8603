/*
 * Avalonia user control whose content and layout come entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dallazo.Desktop.Views.Pages.SessionDetail;

public class SessionAvgTab : UserControl
{
    public SessionAvgTab() => InitializeComponent();

    /// <summary>
    /// Builds this control's children from its XAML, so the constructor calls it first.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
