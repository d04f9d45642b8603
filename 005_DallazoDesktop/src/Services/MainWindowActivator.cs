using Dallazo.Core.Cli;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Reveals the running app's main window for <c>dallazo open</c>, so a launch from a terminal brings
/// Dallazo forward exactly like opening it from the tray.
/// </summary>
public sealed class MainWindowActivator : IMainWindowActivator
{
    private readonly TrayService _tray;

    public MainWindowActivator(TrayService tray) => _tray = tray ?? throw new ArgumentNullException(nameof(tray));

    /// <summary>
    /// The tray's show path posts to the UI thread and builds the window if needed, so this can be
    /// called from any thread.
    /// </summary>
    public void ActivateMainWindow() => _tray.ShowMainWindow();
}
