using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.Views.Dialogs;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Desktop.ViewModels.Pages.Cards;

/// <summary>
/// One project on the Projects page: its name, detected language and folder, whether it runs, and
/// the card's actions (run through <see cref="IProjectLauncher"/>, stop, settings, remove).
/// </summary>
public sealed partial class ProjectCardViewModel : ViewModelBase
{
    private readonly ProjectManager _projects;
    private readonly SessionManager _sessions;
    private readonly IProjectInspector _inspector;
    private readonly INavigationService _navigation;
    private readonly IServiceProviderAccessor _services;
    private string? _detectedLanguage;

    public ProjectCardViewModel(
        Project project,
        ProjectManager projects,
        SessionManager sessions,
        IProjectInspector inspector,
        INavigationService navigation,
        IServiceProviderAccessor services)
    {
        Project = project;
        _projects = projects;
        _sessions = sessions;
        _inspector = inspector;
        _navigation = navigation;
        _services = services;
        _isRunning = sessions.GetActiveSessionForProject(project.Id) is not null;
        _language = LanguageLabel();
        _ = DetectLanguageAsync();
    }

    public Project Project { get; private set; }

    public string Name => Project.Name;

    public string RootPath => Project.Container is { } container ? "docker: " + container.ContainerIdOrName : Project.Directory;

    public bool HasProject => true;

    /// <summary>The inspector's primary technology, or a localized "not detected".</summary>
    [ObservableProperty]
    private string _language;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private bool _isRunning;

    public bool IsIdle => !IsRunning;

    [ObservableProperty]
    private bool _isLaunching;

    /// <summary>Re-reads whether the project has an active session (the page calls this on session start and exit).</summary>
    public void RefreshRunningState() =>
        IsRunning = _sessions.GetActiveSessionForProject(Project.Id) is not null;

    /// <summary>Re-reads the localized labels after a language switch.</summary>
    public void RefreshLocalization() => Language = LanguageLabel();

    private string LanguageLabel() => _detectedLanguage ?? Loc.Get("Projects_LanguageUnknown");

    private async Task DetectLanguageAsync()
    {
        try
        {
            _detectedLanguage = (await _inspector.InspectAsync(Project.Directory)).Primary?.DisplayName;
        }
        catch
        {
            // The card keeps "not detected" when the folder can't be inspected.
        }
        Language = LanguageLabel();
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        IsLaunching = true;
        try
        {
            // A launched (or already running) session is watched on the Monitor page.
            var session = await _services.Services.GetRequiredService<IProjectLauncher>().LaunchAsync(Project);
            if (session is not null)
            {
                var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
                await monitor.AttachAsync(session, Project);
                _navigation.NavigateTo(monitor);
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowErrorAsync(Loc.Get("Projects_RunFailedTitle"), ex.Message);
        }
        finally
        {
            IsLaunching = false;
            RefreshRunningState();
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private async Task StopAsync()
    {
        if (_sessions.GetActiveSessionForProject(Project.Id) is { } session)
            await _sessions.StopAsync(session.Id);
        RefreshRunningState();
    }

    /// <summary>Opens the project on the Monitor page: its live session, or the Run surface when idle.</summary>
    [RelayCommand]
    private async Task OpenMonitorAsync()
    {
        var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
        await monitor.AttachToProjectAsync(Project);
        _navigation.NavigateTo(monitor);
    }

    /// <summary>Opens the project settings dialog; a saved project replaces this card's copy.</summary>
    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        var window = MainWindow();
        if (window is null) return;
        var vm = _services.Services.GetRequiredService<ProjectSettingsViewModel>();
        vm.Load(Project);
        var saved = await new ProjectSettingsDialog { DataContext = vm }.ShowDialog<Project?>(window);
        if (saved is not null)
            Project = saved;
    }

    /// <summary>
    /// Asks before removing; the option removes the project and its history at once instead of
    /// keeping it for the retention period. A running project is stopped first.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync()
    {
        var answer = await Dialogs.ConfirmWithOptionAsync(
            Loc.Get("Projects_RemoveTitle"),
            string.Format(Loc.Get("Projects_RemoveMessageFmt"), Project.Name),
            Loc.Get("Projects_RemovePermanently"),
            optionDefault: false,
            confirmLabel: Loc.Get("Projects_Remove"),
            destructive: true);
        if (!answer.Confirmed) return;

        if (_sessions.GetActiveSessionForProject(Project.Id) is { } session)
            await _sessions.StopAsync(session.Id);
        await _projects.DeleteAsync(Project.Id, answer.OptionEnabled);
    }

    private IDialogService Dialogs => _services.Services.GetRequiredService<IDialogService>();

    private static Window? MainWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
