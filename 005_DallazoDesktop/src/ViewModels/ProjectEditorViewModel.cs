using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Desktop.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The new-project editor: name, folder, launch command (suggested by <see cref="IProjectInspector"/>
/// when a folder is picked), an executable or a Docker container to attach to. Saving stores the
/// project through <see cref="ProjectManager"/> and closes the dialog with it.
/// </summary>
public sealed partial class ProjectEditorViewModel : ViewModelBase
{
    private readonly ProjectManager _projects;
    private readonly IProjectInspector _inspector;
    private readonly IDialogService _dialogs;
    private readonly ILogger<ProjectEditorViewModel> _logger;
    private Project _draft = Project.NewDraft();
    private string? _suggestedCommand;
    private string? _suggestedName;

    public ProjectEditorViewModel(
        ProjectManager projects,
        IProjectInspector inspector,
        IDialogService dialogs,
        ILogger<ProjectEditorViewModel> logger)
    {
        _projects = projects;
        _inspector = inspector;
        _dialogs = dialogs;
        _logger = logger;
    }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _directory = string.Empty;

    [ObservableProperty]
    private string _launchCommand = string.Empty;

    /// <summary>The Docker container the project attaches to instead of launching a command.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContainer))]
    private string? _containerId;

    public bool HasContainer => !string.IsNullOrEmpty(ContainerId);

    /// <summary>What the inspector found in the folder ("Node.js · Vite"), or null.</summary>
    [ObservableProperty]
    private string? _detectedStack;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSaving;

    /// <summary>Raised with the saved project, or null when the editor is cancelled.</summary>
    public event EventHandler<Project?>? CloseRequested;

    /// <summary>Starts the editor on a blank draft.</summary>
    public void LoadDraft()
    {
        _draft = Project.NewDraft();
        _suggestedCommand = null;
        _suggestedName = null;
        Name = string.Empty;
        Directory = string.Empty;
        LaunchCommand = string.Empty;
        ContainerId = null;
        DetectedStack = null;
        ErrorMessage = null;
    }

    // A new folder brings the inspector's suggestions, which replace only what the user hasn't typed.
    partial void OnDirectoryChanged(string value) => _ = SuggestFromFolderAsync(value);

    /// <summary>Fills the launch command and name from the folder unless the user already typed them.</summary>
    public async Task SuggestFromFolderAsync(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
        {
            DetectedStack = null;
            return;
        }

        var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
        if (string.IsNullOrWhiteSpace(Name) || Name == _suggestedName)
            Name = _suggestedName = folderName;

        ProjectStackDetection detection;
        try { detection = await _inspector.InspectAsync(directory); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Inspecting {Directory} failed", directory);
            return;
        }
        // A later folder pick wins over a slow inspection of an earlier one.
        if (directory != Directory) return;

        DetectedStack = detection.Primary is { } primary
            ? primary.DisplayName + (primary.Framework is { Length: > 0 } fw ? " · " + fw : string.Empty)
            : null;
        if (detection.SuggestedLaunchCommand is { Length: > 0 } suggested
            && (string.IsNullOrWhiteSpace(LaunchCommand) || LaunchCommand == _suggestedCommand))
            LaunchCommand = _suggestedCommand = suggested;
        _draft = _draft with { WebServer = detection.SuggestedWebServer, Dependencies = detection.SuggestedDependencies };
    }

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        var window = MainWindow();
        if (window is null) return;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the project folder",
            AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            Directory = path;
    }

    /// <summary>Uses a picked executable as the launch command (quoted when its path has spaces).</summary>
    [RelayCommand]
    private async Task PickExecutableAsync()
    {
        var path = await _dialogs.PickExecutableAsync();
        if (string.IsNullOrEmpty(path)) return;
        LaunchCommand = path.Contains(' ') ? "\"" + path + "\"" : path;
        if (string.IsNullOrWhiteSpace(Directory))
            Directory = Path.GetDirectoryName(path) ?? string.Empty;
    }

    [RelayCommand]
    private async Task PickContainerAsync()
    {
        var id = await _dialogs.PickContainerAsync();
        if (!string.IsNullOrEmpty(id))
            ContainerId = id;
    }

    [RelayCommand]
    private void ClearContainer() => ContainerId = null;

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = Validate();
        if (ErrorMessage is not null) return;

        try
        {
            IsSaving = true;
            var now = DateTimeOffset.UtcNow;
            var saved = await _projects.SaveAsync(_draft with
            {
                Name = Name.Trim(),
                Directory = Directory.Trim(),
                LaunchCommand = LaunchCommand.Trim(),
                Container = HasContainer ? new ContainerProfile(ContainerId!) : null,
                CreatedAt = now,
            });
            CloseRequested?.Invoke(this, saved);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving project {Name} failed", Name);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, null);

    /// <summary>A name is required; so is an existing folder with a command, unless a container is attached.</summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
            return "Give the project a name.";
        if (HasContainer)
            return null;
        if (string.IsNullOrWhiteSpace(Directory) || !System.IO.Directory.Exists(Directory))
            return "Choose a folder that exists.";
        if (string.IsNullOrWhiteSpace(LaunchCommand))
            return "Enter the command that starts the project.";
        return null;
    }

    private static Window? MainWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
