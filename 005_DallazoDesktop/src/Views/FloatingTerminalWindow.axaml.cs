using Avalonia.Controls;

namespace Dallazo.Desktop.Views;

/// <summary>
/// The attached session's output in a window of its own, kept on top while the user works
/// elsewhere; its data context is the Monitor page's <c>TerminalPanelViewModel</c>.
/// </summary>
public partial class FloatingTerminalWindow : Window
{
    public FloatingTerminalWindow() => InitializeComponent();
}
