/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

public partial class ProjectHistoryPageView : UserControl
{
    public ProjectHistoryPageView()
    {
        // Builds the control tree from markup; must run first in the constructor.
        InitializeComponent();
    }
}
