using Dallazo.Core.Models;
using Dallazo.Desktop.Views.Dialogs;
using CommunityToolkit.Mvvm.Input;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The launch pre-flight dialog, shown when a project's pre-flight isn't clean: the issues found,
/// and Launch (when nothing blocks the launch) or Cancel.
/// </summary>
public sealed partial class LaunchPreflightDialogViewModel : ViewModelBase
{
    public LaunchPreflightDialogViewModel(Project project, ProjectLaunchPreflight preflight)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(preflight);
        ProjectName = project.Name;
        Issues = preflight.Issues.Select(i => new PreflightIssueRow(i)).ToList();
        CanLaunch = preflight.CanLaunch && !preflight.HasErrors;
    }

    public string ProjectName { get; }

    public IReadOnlyList<PreflightIssueRow> Issues { get; }

    /// <summary>False when an error blocks the launch; the dialog then only offers Cancel.</summary>
    public bool CanLaunch { get; }

    public bool IsBlocked => !CanLaunch;

    /// <summary>Raised with the user's answer.</summary>
    public event EventHandler<PreflightDialogResult?>? CloseRequested;

    [RelayCommand(CanExecute = nameof(CanLaunch))]
    private void Launch() => CloseRequested?.Invoke(this, PreflightDialogResult.Launch);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, PreflightDialogResult.Cancel);
}

/// <summary>One pre-flight issue as the dialog lists it.</summary>
public sealed class PreflightIssueRow(PreflightIssue issue)
{
    public string Message { get; } = issue.Message;

    public bool IsError { get; } = issue.Severity == PreflightSeverity.Error;

    public bool IsWarning => !IsError;
}
