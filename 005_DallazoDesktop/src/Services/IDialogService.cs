using Dallazo.Core.Models;
using Dallazo.Desktop.Views.Dialogs;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Modal dialogs over the main window: pickers, confirmations, errors and the launch pre-flight.
/// </summary>
public interface IDialogService
{
    /// <summary>Returns the chosen file's local path, or <c>null</c> when dismissed.</summary>
    Task<string?> PickExecutableAsync();

    Task<bool> ConfirmAsync(
        string title, string message,
        string? confirmLabel = null, string? cancelLabel = null, bool destructive = false);

    Task<ConfirmWithOptionResult> ConfirmWithOptionAsync(
        string title, string message, string optionLabel,
        bool optionDefault = false,
        string? confirmLabel = null, string? cancelLabel = null, bool destructive = false);

    Task ShowErrorAsync(string title, string message);

    Task<PreflightDialogResult> ShowLaunchPreflightAsync(Project project, ProjectLaunchPreflight preflight);

    /// <summary>Returns the picked container's ID, or <c>null</c> when dismissed.</summary>
    Task<string?> PickContainerAsync();
}
