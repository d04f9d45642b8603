using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.Views.Dialogs;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Per-project landing page: Git status, recent commits, and quick actions.
/// Read-only by design. This page is the place to inspect Git state and jump into the
/// surfaces that mutate something.
/// </summary>
public sealed partial class ProjectOverviewViewModel : ViewModelBase
{
    private readonly IGitService _git;
    private readonly IProjectInspector _inspector;
    private readonly IExternalLauncher _launcher;
    private readonly IShellResolver _shells;
    private readonly SettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly SessionManager _sessions;
    private readonly IServiceProviderAccessor _services;
    private readonly UiThreadDispatcher _ui;
    private readonly ILogger<ProjectOverviewViewModel> _logger;

    private Project? _project;
    private CancellationTokenSource? _loadCts;

    // Resolved alongside the project so commands don't have to walk the
    // resolution chain on every click.
    private ShellInfo? _resolvedShell;
    private string? _resolvedGitExecutable;
    public ProjectOverviewViewModel(
        IGitService git,
        IProjectInspector inspector,
        IExternalLauncher launcher,
        IShellResolver shells,
        SettingsService settings,
        SessionManager sessions,
        IServiceProviderAccessor services,
        INavigationService navigation,
        UiThreadDispatcher ui,
        ILogger<ProjectOverviewViewModel> logger)
    {
        _git = git;
        _inspector = inspector;
        _launcher = launcher;
        _shells = shells;
        _settings = settings;
        _sessions = sessions;
        _services = services;
        _navigation = navigation;
        _ui = ui;
        _logger = logger;
        // Read once at construction. The page does not notice an editor that becomes available
        // later.
        CanOpenInEditor = _launcher.IsEditorAvailable;

        // Toggle the Stop button when a session starts or ends, so the user gets
        // instant feedback on the same page they triggered the action from.
        _sessions.SessionStarted += OnSessionLifecycle;
        _sessions.SessionExited += OnSessionLifecycle;
    }

    [ObservableProperty] private string _projectName = string.Empty;
    [ObservableProperty] private string _projectDirectory = string.Empty;

    /// <summary>Last-2-parents summary so the breadcrumb stays scannable inside narrow hero.</summary>
    [ObservableProperty] private string _projectDirectorySummary = string.Empty;

    [ObservableProperty] private bool _isGitRepository;

    /// <summary>True while the initial status read is in flight. Drives the activity loader.</summary>
    [ObservableProperty] private bool _isLoadingGit;

    [ObservableProperty] private string _currentBranch = string.Empty;

    [ObservableProperty] private bool _hasStagedChanges;
    [ObservableProperty] private bool _hasUnstagedChanges;
    [ObservableProperty] private bool _hasUntrackedFiles;
    [ObservableProperty] private bool _isDetachedHead;
    [ObservableProperty] private string? _upstreamRef;
    [ObservableProperty] private int _commitsAhead;
    [ObservableProperty] private int _commitsBehind;
    [ObservableProperty] private string? _lastFetchedAtText;
    [ObservableProperty] private string? _gitMessage;
    [ObservableProperty] private bool _hasActiveSession;

    public bool CanOpenInEditor { get; }

    public ObservableCollection<GitCommit> RecentCommits { get; } = new();

    /// <summary>Detected technologies for the current project. Populated lazily after Load().</summary>
    public ObservableCollection<DetectedTechnology> Technologies { get; } = new();

    public bool HasTechnologies => Technologies.Count > 0;

    /// <summary>Real child projects found via project-file scan. Drives the structured Folders section.</summary>
    public ObservableCollection<NestedProject> NestedProjects { get; } = new();

    /// <summary>Top-level subdirectories. Fallback Folders display when no real child projects were found.</summary>
    public ObservableCollection<string> TopLevelFolders { get; } = new();

    public bool HasNestedProjects => NestedProjects.Count > 0;
    /// <summary>
    /// The plain folder list is only a fallback. It never shows alongside nested projects, so at
    /// most one Folders variant is visible.
    /// </summary>
    public bool HasTopLevelFolders => !HasNestedProjects && TopLevelFolders.Count > 0;
    public bool HasFolderSection => HasNestedProjects || HasTopLevelFolders;

    /// <summary>
    /// Keep only the last two parent segments of the path (e.g. <c>/home/dev/projects/foo</c>
    /// becomes <c>…/projects/foo</c>) so the chip stays scannable inside the hero's narrow grid.
    /// </summary>
    private static string SummarizeDirectory(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        var segments = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Paths with two or fewer segments come back unchanged, including their original
        // separators. Longer ones are rebuilt with the platform separator:
        // "/home/dev/projects/foo" gives "…/projects/foo", and "C:\a\b\c" gives "…\b\c" on
        // Windows.
        if (segments.Length <= 2) return path;
        var sep = System.IO.Path.DirectorySeparatorChar;
        return $"…{sep}{segments[^2]}{sep}{segments[^1]}";
    }

    /// <summary>
    /// Computed properties raise no notifications of their own. The partial On…Changed handlers
    /// below raise them, so any new input to IsDirty or HasUpstreamUpdates needs a matching
    /// handler.
    /// </summary>
    public bool IsDirty => HasStagedChanges || HasUnstagedChanges || HasUntrackedFiles;
    /// <summary>
    /// With no upstream the value is false, even if CommitsBehind is non-zero.
    /// </summary>
    public bool HasUpstreamUpdates => UpstreamRef is not null && CommitsBehind > 0;

    partial void OnProjectDirectoryChanged(string value) => ProjectDirectorySummary = SummarizeDirectory(value);

    partial void OnHasStagedChangesChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnHasUnstagedChangesChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnHasUntrackedFilesChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnUpstreamRefChanged(string? value) => OnPropertyChanged(nameof(HasUpstreamUpdates));

    partial void OnCommitsBehindChanged(int value) => OnPropertyChanged(nameof(HasUpstreamUpdates));

    /// <summary>
    /// Wipe state on every navigation so the previous project's data doesn't bleed through
    /// during the async load. Kicks off status + tech-stack inspection in the background;
    /// each updates its own observable collections when its `await` picks up.
    /// </summary>
    public void Load(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Don't carry work on the old project forward.
        _loadCts?.Cancel();
        // Cancel before Dispose so that tasks still holding the old token see it as cancelled and
        // drop their UI posts. Otherwise the old project's results could land on this one.
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        // Captured once. Every check below tests this local token, not _loadCts, so a later Load
        // silences only the work it replaced.
        var ct = _loadCts.Token;

        _project = project;
        // Resolved once per Load. A change to the app's preferred shell takes effect here only on
        // the next Load or settings save.
        _resolvedShell = ResolveShell(project);
        _resolvedGitExecutable = ResolveGitExecutable(project);

        ProjectName = project.Name;
        ProjectDirectory = project.Directory;
        HasActiveSession = _sessions.GetActiveSessionForProject(project.Id) is not null;

        IsGitRepository = false;
        CurrentBranch = string.Empty;
        UpstreamRef = null;
        CommitsAhead = 0;
        CommitsBehind = 0;
        HasStagedChanges = false;
        HasUnstagedChanges = false;
        HasUntrackedFiles = false;
        IsDetachedHead = false;
        LastFetchedAtText = null;
        GitMessage = null;
        RecentCommits.Clear();
        Technologies.Clear();
        NestedProjects.Clear();
        TopLevelFolders.Clear();
        OnPropertyChanged(nameof(HasTechnologies));
        OnPropertyChanged(nameof(HasNestedProjects));
        OnPropertyChanged(nameof(HasTopLevelFolders));
        OnPropertyChanged(nameof(HasFolderSection));

        // Fire-and-forget is acceptable because both methods catch cancellation and their own
        // failures. The two loads run independently, and either may finish first.
        _ = LoadStatusAsync(ct);
        _ = LoadTechnologiesAsync(project.Directory, ct);
    }

    private async Task LoadTechnologiesAsync(string directory, CancellationToken ct)
    {
        try
        {
            var result = await _inspector.InspectAsync(directory, ct).ConfigureAwait(false);
            // The inspector may return normally after cancellation, so test the token here as well
            // as relying on the exception.
            if (ct.IsCancellationRequested) return;

            _ui.Post(() =>
            {
                // Test again on the UI thread. A newer Load may have run between Post and this
                // callback.
                if (ct.IsCancellationRequested) return;
                Technologies.Clear();
                foreach (var tech in result.Technologies) Technologies.Add(tech);
                NestedProjects.Clear();
                foreach (var nested in result.NestedProjects) NestedProjects.Add(nested);
                TopLevelFolders.Clear();
                foreach (var folder in result.TopLevelFoldersOrEmpty) TopLevelFolders.Add(folder);
                // These are computed from the collections. Collection change events don't raise
                // them, so notify explicitly. The same applies in Load.
                OnPropertyChanged(nameof(HasTechnologies));
                OnPropertyChanged(nameof(HasNestedProjects));
                OnPropertyChanged(nameof(HasTopLevelFolders));
                OnPropertyChanged(nameof(HasFolderSection));
            });
        }
        catch (OperationCanceledException) { /* expected when navigating away */ }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Inspecting project tech stack for {Dir} failed", directory);
            // The "Detected technologies" card stays hidden on failure — no error UI here.
        }
    }

    [RelayCommand]
    private Task ReloadStatus()
        => LoadStatusAsync(_loadCts?.Token ?? CancellationToken.None);

    private async Task LoadStatusAsync(CancellationToken ct)
    {
        // Snapshot the directory we set out to inspect. Every post below checks the
        // token before publishing — otherwise a late response stamps over fresh state.
        if (_project is null || string.IsNullOrWhiteSpace(_project.Directory))
        {
            return;
        }
        // Snapshot taken so the request and the failure log use the directory this load started
        // with.
        var dir = _project.Directory;

        IsLoadingGit = true;
        GitMessage = null;
        try
        {
            GitStatus? status;
            try
            {
                // With ConfigureAwait(false) the continuation may run off the UI thread. Every
                // state change below therefore goes through _ui.Post.
                status = await _git.GetStatusAsync(dir, _resolvedGitExecutable, ct)
                                   .ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;

                _ui.Post(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    ApplyStatus(status);
                });
            }
            catch (OperationCanceledException) { /* navigating away — silent. */ }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Loading git status for {Dir} failed", dir);
                _ui.Post(() => GitMessage = "Could not read Git status: " + ex.Message);
            }
        }
        finally
        {
            // In finally so the loader hides after success, failure, cancellation and the early
            // return above.
            _ui.Post(() => IsLoadingGit = false);
        }
    }

    private void ApplyStatus(GitStatus? status)
    {
        // A null status is shown as "not a repository". Branch, counts and commits keep whatever
        // values they held before.
        if (status is null)
        {
            IsGitRepository = false;
            return;
        }

        IsGitRepository = true;
        CurrentBranch = status.CurrentBranch;
        IsDetachedHead = status.IsDetachedHead;
        HasStagedChanges = status.HasStagedChanges;
        HasUnstagedChanges = status.HasUnstagedChanges;
        HasUntrackedFiles = status.HasUntrackedFiles;
        UpstreamRef = status.UpstreamRef;
        CommitsAhead = status.CommitsAhead;
        CommitsBehind = status.CommitsBehind;
        // A null LastFetchedAt shows "No fetch yet" rather than a time.
        LastFetchedAtText = status.LastFetchedAt is { } when
            ? "Fetched " + FormatRelative(when)
            : "No fetch yet";

        // Replaced wholesale so a reload doesn't append duplicates.
        RecentCommits.Clear();
        foreach (var commit in status.RecentCommits) RecentCommits.Add(commit);
    }

    /// <summary>
    /// Quick actions route through <see cref="IExternalLauncher"/>; failures surface inline
    /// as a soft status message instead of silently dropping the click.
    /// </summary>
    [RelayCommand]
    private void OpenInEditor()
    {
        if (_project is null) return;
        if (!_launcher.OpenInEditor(_project.Directory))
        {
            GitMessage = "Couldn't launch VS Code. Make sure `code` is on your PATH.";
        }
    }

    [RelayCommand]
    private void OpenInTerminal()
    {
        if (_project is null) return;
        if (!_launcher.OpenInTerminal(_project.Directory, _resolvedShell))
        {
            GitMessage = "Couldn't open a terminal at this path.";
        }
    }

    [RelayCommand]
    private void RevealInFileExplorer()
    {
        if (_project is null) return;
        if (!_launcher.RevealInFileExplorer(_project.Directory))
        {
            GitMessage = "Couldn't open the file manager at this path.";
        }
    }

    [RelayCommand]
    private void GoToDashboard() => _navigation.NavigateTo<DashboardPageViewModel>();

    /// <summary>
    /// Attaches the Monitor view to this project's context and navigates there.
    /// </summary>
    [RelayCommand]
    private async Task GoToMonitoringAsync()
    {
        if (_project is null)
        {
            // Without a project, Monitor opens with no project attached.
            _navigation.NavigateTo<MonitorPageViewModel>();
            return;
        }

        var monitor = _services.Services.GetRequiredService<MonitorPageViewModel>();
        // Attach before navigating so the Monitor page shows this project on arrival.
        await monitor.AttachToProjectAsync(_project);
        _navigation.NavigateTo(monitor);
    }

    [RelayCommand]
    private void GoToHistory()
    {
        // Hand the project's context across so the History page opens on this project.
        if (_project is null) return;
        var history = _services.Services.GetRequiredService<ProjectHistoryPageViewModel>();
        history.Load(_project);
        _navigation.NavigateTo(history);
    }

    [RelayCommand]
    private void GoToComparison()
    {
        if (_project is null) return;
        var comparison = _services.Services.GetRequiredService<SessionComparisonPageViewModel>();
        comparison.Load(_project);
        _navigation.NavigateTo(comparison);
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (_project is null) return;
        var vm = _services.Services.GetRequiredService<ProjectSettingsViewModel>();
        vm.Load(_project);
        var dialog = new ProjectSettingsDialog { DataContext = vm };
        var window = MainWindow();
        // No main window exists in design mode, so the dialog is not shown there.
        if (window is null) return;
        // ConfigureAwait(true) keeps the following Load on the UI thread.
        var saved = await dialog.ShowDialog<Project?>(window).ConfigureAwait(true);
        // A saved project reloads the page with the edited values. Cancel returns null, and the
        // page keeps its current state.
        if (saved is not null) Load(saved);
    }

    /// <summary>
    /// Quick-stop for the active session of this project.
    /// </summary>
    [RelayCommand]
    private async Task StopProjectAsync()
    {
        if (_project is null) return;
        var session = _sessions.GetActiveSessionForProject(_project.Id);
        if (session is null) return;
        try
        {
            // HasActiveSession is not touched here. The SessionExited handler updates it.
            await _sessions.StopAsync(session.Id).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed stop is only logged and the Stop button stays as it was.
            _logger.LogWarning(ex, "Stopping session from Project Overview failed");
        }
    }

    /// <summary>Reach the active window via the application lifetime; null inside design mode.</summary>
    private static Window? MainWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    private void OnSessionLifecycle(object? sender, IProcessSession session)
    {
        var projectId = _project?.Id;
        if (projectId is null) return;
        // The event fires for any project's session, so ask the manager about this project rather
        // than trusting the event argument. The result is posted because the handler doesn't
        // assume which thread raised it.
        var active = _sessions.GetActiveSessionForProject(projectId.Value) is not null;
        _ui.Post(() => HasActiveSession = active);
    }

    private ShellInfo? ResolveShell(Project project)
    {
        try
        {
            // Per-project shell wins; else app default.
            var kind = project.Shell != ShellKind.Default
                ? project.Shell
                : _settings.Current.PreferredShell;
            return _shells.Resolve(kind);
        }
        catch (Exception ex)
        {
            // A misconfigured shell is non-fatal here — the launcher just falls back to the
            // platform default. We log so the missing terminal action is diagnosable
            // instead of silently doing nothing.
            _logger.LogDebug(ex, "Could not resolve shell for project {Project}; using platform default", project.Id);
            return null;
        }
    }

    private string? ResolveGitExecutable(Project project)
    {
        // Only the GitHub Desktop client gets a specific executable, which may itself be null if
        // none is found. Every other client yields null, which is passed as-is to GetStatusAsync.
        return project.GitClient switch
        {
            GitClient.GitHubDesktop => Dallazo.Core.Git.GitCliService.TryFindGitHubDesktopGit(),
            _ => null,
        };
    }

    private static string FormatRelative(DateTimeOffset when)
    {
        var delta = DateTimeOffset.UtcNow - when;
        // Timestamps in the future, as from clock skew, clamp to zero and read "just now".
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
        if (delta < TimeSpan.FromMinutes(1)) return "just now";
        // The casts truncate: 119 seconds shows "1m ago", 90 minutes "1h ago", and 45 days falls
        // through to the local date in yyyy-MM-dd form.
        if (delta < TimeSpan.FromHours(1)) return $"{(int)delta.TotalMinutes}m ago";
        if (delta < TimeSpan.FromDays(1))  return $"{(int)delta.TotalHours}h ago";
        if (delta < TimeSpan.FromDays(30)) return $"{(int)delta.TotalDays}d ago";
        return when.LocalDateTime.ToString("yyyy-MM-dd");
    }
}
