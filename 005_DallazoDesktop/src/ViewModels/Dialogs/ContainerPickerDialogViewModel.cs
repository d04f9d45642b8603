/*
 * Loads the Docker engine's containers into Containers when LoadAsync runs, and sets StatusMessage
 * when the engine can't be reached, the list comes back empty or listing throws. The view binds a
 * row to SelectedContainer. Pick raises CloseRequested with that row's ID and Cancel raises it
 * with null. Pick stays disabled until a row is selected.
 */
using System.Collections.ObjectModel;
using Dallazo.Core.Containers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Dialogs;

/// <summary>
/// Lists the Docker engine's running containers so one can be attached to a project. The picked
/// container's ID (or null on cancel) is raised through <see cref="CloseRequested"/>.
/// </summary>
public sealed partial class ContainerPickerDialogViewModel : ViewModelBase
{
    private readonly IDockerClient _docker;
    private readonly ILogger<ContainerPickerDialogViewModel> _logger;

    public ContainerPickerDialogViewModel(IDockerClient docker, ILogger<ContainerPickerDialogViewModel> logger)
    {
        _docker = docker ?? throw new ArgumentNullException(nameof(docker));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public ObservableCollection<ContainerRow> Containers { get; } = new();

    /// <summary>
    /// NotifyCanExecuteChangedFor makes PickCommand re-check CanPick whenever the selection
    /// changes, so the Pick button follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PickCommand))]
    private ContainerRow? _selectedContainer;

    /// <summary>Why there is nothing to pick: Docker unreachable, or no running container.</summary>
    [ObservableProperty]
    private string? _statusMessage;

    public event EventHandler<string?>? CloseRequested;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // The value BeginLoad returns is handed back to EndLoad in the finally block, so it is
        // passed on every exit: the early return, a normal end and a thrown exception.
        var gen = BeginLoad();
        try
        {
            // Clearing first keeps a refresh from appending to the previous rows or keeping a
            // stale message.
            Containers.Clear();
            StatusMessage = null;
            // Availability is checked before listing, so an engine that is down shows the readable
            // hint rather than an exception text.
            if (!await _docker.IsAvailableAsync())
            {
                StatusMessage = "Docker isn't reachable. Start the Docker engine and refresh.";
                return;
            }

            foreach (var c in await _docker.ListContainersAsync())
                Containers.Add(new ContainerRow(c));
            if (Containers.Count == 0)
                StatusMessage = "No running containers.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Listing Docker containers failed");
            // Any failure's own message is shown as the status, and the list stays as far as it
            // got.
            StatusMessage = ex.Message;
        }
        finally { EndLoad(gen); }
    }

    private bool CanPick() => SelectedContainer is not null;

    [RelayCommand(CanExecute = nameof(CanPick))]
    private void Pick() => CloseRequested?.Invoke(this, SelectedContainer?.Id);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, null);
}

/// <summary>One container in the picker.</summary>
public sealed class ContainerRow(DockerContainerSummary summary)
{
    public string Id { get; } = summary.Id;

    /// <summary>
    /// The first name is shown without its leading '/'. With no names, the ID is cut to at most 12
    /// characters, so a 64-character ID shows its first 12 and a 5-character ID stays whole.
    /// </summary>
    public string Name { get; } = summary.Names is { Count: > 0 } names ? names[0].TrimStart('/') : summary.Id[..Math.Min(12, summary.Id.Length)];

    /// <summary>
    /// Null or empty parts are dropped before joining, so an image with no status shows the image
    /// alone, and both missing gives an empty string.
    /// </summary>
    public string Detail { get; } = string.Join(" · ", new[] { summary.Image, summary.Status }.Where(s => !string.IsNullOrEmpty(s)));
}
