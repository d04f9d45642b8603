/*
 * Avalonia user control whose constructor loads its layout from the matching XAML.
 */
using Dallazo.Core.Models;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dallazo.Desktop.Views.Pages;

public class UtilitiesPageView : UserControl
{
    public UtilitiesPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips the XAML load and leaves the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
