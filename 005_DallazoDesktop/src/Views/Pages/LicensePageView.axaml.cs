/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

public partial class LicensePageView : UserControl
{
    public LicensePageView()
    {
        // Builds the control tree from the AXAML before any use.
        InitializeComponent();
    }
}
