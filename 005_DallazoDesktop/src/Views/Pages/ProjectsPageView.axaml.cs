/*
 * Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

public partial class ProjectsPageView : UserControl
{
    public ProjectsPageView()
    {
        // Without this call the control shows none of its declared content.
        InitializeComponent();
    }
}
