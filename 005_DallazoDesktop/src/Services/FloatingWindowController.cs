using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Opens and closes the floating windows of the Monitor page: one floating monitor card per
/// running project, and one floating terminal showing the Monitor page's output panel. A card
/// closes itself when its session exits.
/// </summary>
public sealed class FloatingWindowController
{
    private readonly SessionManager _sessions;
    private readonly IMonitoringHub _hub;
    private readonly IAnomalyHub _anomalies;
    private readonly SettingsService _settings;
    private readonly IServiceProviderAccessor _services;
    private readonly UiThreadDispatcher _ui;
    private readonly ILogger<FloatingWindowController> _logger;
    private readonly Dictionary<Guid, FloatingMonitorWindow> _monitors = new();
    private FloatingTerminalWindow? _terminal;

    public FloatingWindowController(
        SessionManager sessions,
        IMonitoringHub hub,
        IAnomalyHub anomalies,
        SettingsService settings,
        IServiceProviderAccessor services,
        UiThreadDispatcher ui,
        ILogger<FloatingWindowController> logger)
    {
        _sessions = sessions;
        _hub = hub;
        _anomalies = anomalies;
        _settings = settings;
        _services = services;
        _ui = ui;
        _logger = logger;
        _sessions.SessionExited += OnSessionExited;
    }

    /// <summary>
    /// Shows the floating monitor of <paramref name="projectId"/>'s running session, or closes it
    /// when it is open. Nothing opens while the project does not run.
    /// </summary>
    public void ToggleFloatingMonitor(Guid projectId)
    {
        if (_monitors.TryGetValue(projectId, out var open))
        {
            open.Close();
            return;
        }

        var session = _sessions.GetActiveSessionForProject(projectId);
        if (session is null)
        {
            _logger.LogInformation("No running session for project {ProjectId}; no floating monitor", projectId);
            return;
        }

        var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
        var title = monitor.ActiveProject?.Id == projectId ? monitor.ActiveProject.Name : session.Request.Executable;
        FloatingMonitorWindow? window = null;
        var vm = new FloatingMonitorViewModel(session, title, _hub, _anomalies, _sessions, _ui,
            openOutput: ShowFloatingTerminal,
            hide: () => window?.Close());
        window = new FloatingMonitorWindow(_services.Services) { DataContext = vm };
        window.Closed += (_, _) =>
        {
            vm.Dispose();
            _monitors.Remove(projectId);
        };
        _monitors[projectId] = window;
        window.Show();

        if (_settings.Current.ShowFloatingTerminalAlongside) ShowFloatingTerminal();
    }

    /// <summary>Shows the floating terminal with the Monitor page's output, or brings it forward.</summary>
    public void ShowFloatingTerminal()
    {
        if (_terminal is not null)
        {
            _terminal.Activate();
            return;
        }

        var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
        _terminal = new FloatingTerminalWindow { DataContext = monitor.Terminal };
        _terminal.Closed += (_, _) => _terminal = null;
        _terminal.Show();
    }

    private void OnSessionExited(object? sender, IProcessSession session) => _ui.Post(() =>
    {
        foreach (var window in _monitors.Values.ToList())
        {
            if (window.DataContext is FloatingMonitorViewModel vm && vm.SessionId == session.Id) window.Close();
        }
    });
}
