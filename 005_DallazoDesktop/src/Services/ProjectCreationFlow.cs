using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Desktop.Views.Dialogs;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Runs the new-project flow: enforce the <see cref="IFeatureGate"/> free-plan project cap and show
/// the project editor dialog seeded with a blank draft. At the cap it tells the user what's left to
/// unlock and offers the upgrade, rather than a silent dead end.
/// </summary>
public sealed class ProjectCreationFlow
{
    private readonly IServiceProviderAccessor _services;
    private readonly ProjectManager _projects;
    private readonly IFeatureGate _gate;
    private readonly IDialogService _dialogs;
    private readonly INavigationService _navigation;

    public ProjectCreationFlow(
        IServiceProviderAccessor services,
        ProjectManager projects,
        IFeatureGate gate,
        IDialogService dialogs,
        INavigationService navigation)
    {
        _services = services;
        _projects = projects;
        _gate = gate;
        _dialogs = dialogs;
        _navigation = navigation;
    }

    /// <summary>
    /// Show the editor for a brand-new project. Returns the saved project, or <c>null</c> when the
    /// user cancelled or the free-plan project limit is reached.
    /// </summary>
    public async Task<Project?> CreateNewAsync()
    {
        // A null MaxProjects means no cap, and then the project list is never fetched.
        if (_gate.MaxProjects is { } cap)
        {
            var existing = await _projects.ListAsync();
            // The check is >=, so creation is blocked at the cap as well as above it. For example,
            // cap 1 with 1 existing project already blocks.
            if (existing.Count >= cap)
            {
                var noun = cap == 1 ? "one project" : $"up to {cap} projects";
                var upgrade = await _dialogs.ConfirmAsync(
                    "Free plan limit reached",
                    $"Free covers {noun}, with every feature on it — you are using {existing.Count}. Pro removes the limit so you can monitor as many as you like.",
                    "Upgrade to Pro",
                    "Not now");

                // Upgrading only opens Settings. The flow still returns null and no editor is
                // shown.
                if (upgrade)
                    _navigation.NavigateTo<SettingsPageViewModel>();

                return null;
            }
        }

        var owner = MainWindow();
        // With no main window to own the modal dialog, the result is the same as a cancel.
        if (owner is null)
            return null;

        var editor = _services.Services.GetRequiredService<ProjectEditorViewModel>();
        // The editor is seeded with a blank draft before it is bound to the dialog.
        editor.LoadDraft();
        var dialog = new ProjectEditorDialog { DataContext = editor };
        return await dialog.ShowDialog<Project?>(owner);
    }

    private static Window? MainWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
