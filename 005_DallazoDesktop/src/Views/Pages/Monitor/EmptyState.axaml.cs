using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages.Monitor;

/// <summary>
/// Anzeige für die Monitor-Seite, solange noch nichts läuft.
/// </summary>
public partial class EmptyState : UserControl
{
    /// <summary>
    /// Loads the markup; IsEmpty and RunCommand resolve against the DataContext.
    /// </summary>
    public EmptyState() => InitializeComponent();
}
