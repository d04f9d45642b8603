/*
 * Keeps the dashboard's four stats: how many projects are listed, how many of them have a live
 * session, how many have at least one stored session with an exit time, and the formatted total
 * runtime. RefreshAsync reloads all of them at construction. It reloads them again, posted to the
 * UI thread, whenever a session starts or exits or a project is saved or deleted. A failed load is
 * logged.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// The landing page: the stats row (projects, projects running now, projects with a finished run,
/// total runtime), refreshed when a session starts or exits and when a project is saved or deleted.
/// </summary>
public sealed partial class DashboardPageViewModel : ViewModelBase
{
    private readonly ProjectManager _projects;
    private readonly SessionManager _sessions;
    private readonly ISessionStore _sessionStore;
    private readonly IStatsService _stats;
    private readonly ILogger<DashboardPageViewModel> _logger;

    [ObservableProperty] private int _totalProjects;
    [ObservableProperty] private int _activeProjects;
    [ObservableProperty] private int _completedProjects;
    [ObservableProperty] private string _totalRuntime = "—";

    public DashboardPageViewModel(
        ProjectManager projects,
        SessionManager sessions,
        ISessionStore sessionStore,
        IStatsService stats,
        ILogger<DashboardPageViewModel> logger)
    {
        _projects = projects;
        _sessions = sessions;
        _sessionStore = sessionStore;
        _stats = stats;
        _logger = logger;

        // Posting puts each refresh on the UI thread, whatever thread raised the event, so the
        // observable properties are set there.
        _sessions.SessionStarted += (_, _) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        _sessions.SessionExited += (_, _) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        _projects.ProjectSaved += (_, _) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        _projects.ProjectDeleted += (_, _) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        _ = RefreshAsync();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        var gen = BeginLoad();
        try
        {
            var projects = await _projects.ListAsync();
            // Project ids of the current list; live and stored sessions whose project is not in it
            // are left out of both counts.
            var ids = projects.Select(p => p.Id).ToHashSet();
            var sessions = await _sessionStore.LoadAllAsync();
            var usage = await _stats.GetUsageStatsAsync();

            TotalProjects = projects.Count;
            // Live sessions are mapped to their project id, null ids are dropped, and Distinct
            // counts a project once. Two sessions of one project plus one session with no project
            // give 1.
            ActiveProjects = _sessions.ActiveSessions
                .Select(s => _sessions.GetProjectId(s.Id))
                .Where(id => id is { } v && ids.Contains(v))
                .Distinct()
                .Count();
            // A project counts as completed once any stored session of it has an exit time,
            // however many such sessions it has.
            CompletedProjects = sessions
                .Where(s => s.ExitedAt is not null && s.ProjectId is { } id && ids.Contains(id))
                .Select(s => s.ProjectId)
                .Distinct()
                .Count();
            TotalRuntime = FormatRuntime(usage.TotalRuntime);
        }
        catch (Exception ex)
        {
            // An exception from any of the three loads lands here before any stat is assigned, so
            // the shown values stay as they were.
            _logger.LogWarning(ex, "Loading the dashboard stats failed");
        }
        finally
        {
            EndLoad(gen);
        }
    }

    /// <summary>"3h 12m" from an hour up, "12m" below it.</summary>
    internal static string FormatRuntime(TimeSpan runtime)
        => runtime.TotalHours >= 1
            ? $"{(int)runtime.TotalHours}h {runtime.Minutes}m"
            : $"{runtime.Minutes}m";
}
