/*
 * Shows modal dialogs and a file picker owned by the app's main window and returns the user's
 * choice as a task. The dialog methods marshal onto the Avalonia UI thread, look up the main
 * window from the classic desktop lifetime, build a view model, set it as the DataContext of a
 * dialog view and await ShowDialog. When no main window exists, each returns a cancel-like default
 * without showing anything. The injected Docker client and logger factory are used only by the
 * container picker.
 */
using Dallazo.Core.Containers;
using Dallazo.Core.Models;
using Dallazo.Desktop.ViewModels.Dialogs;
using Dallazo.Desktop.Views.Dialogs;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.Services;

public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Handed to every container picker view model this service creates, so all pickers share one
    /// client.
    /// </summary>
    private readonly IDockerClient _docker;
    private readonly ILoggerFactory _loggerFactory;

    public DialogService(IDockerClient docker, ILoggerFactory loggerFactory)
    {
        _docker = docker ?? throw new ArgumentNullException(nameof(docker));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// Unlike the other methods this does not dispatch to the UI thread. It returns null when there
    /// is no top level, when the picker is cancelled, or when TryGetLocalPath finds no local
    /// file-system path for the chosen item.
    /// </summary>
    public async Task<string?> PickExecutableAsync()
    {
        var topLevel = GetTopLevel();
        if (topLevel is null)
            return null;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose an executable to monitor",
            AllowMultiple = false
        });

        if (files.Count == 0)
            return null;

        // AllowMultiple is false, so index 0 is the only possible selection.
        return files[0].TryGetLocalPath();
    }

    public async Task<bool> ConfirmAsync(
        string title, string message,
        string? confirmLabel = null, string? cancelLabel = null, bool destructive = false)
    {
        // InvokeAsync with an async lambda hands back the inner task's result, so callers can
        // await this from any thread.
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetMainWindow();
            if (owner is null) return false;
            var vm = new ViewModels.ConfirmDialogViewModel(
                title, message,
                confirmLabel ?? Localization.Loc.Get("Common_Confirm"),
                cancelLabel ?? Localization.Loc.Get("Common_Cancel"),
                destructive);
            var dialog = new Views.Dialogs.ConfirmDialog { DataContext = vm };
            var result = await dialog.ShowDialog<bool?>(owner);
            // Closing the window without pressing a button yields null, which counts as not
            // confirmed, the same as an explicit false.
            return result == true;
        });
    }

    public async Task<ConfirmWithOptionResult> ConfirmWithOptionAsync(
        string title, string message, string optionLabel,
        bool optionDefault = false,
        string? confirmLabel = null, string? cancelLabel = null, bool destructive = false)
    {
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetMainWindow();
            if (owner is null) return new ConfirmWithOptionResult(false, false);
            var vm = new ViewModels.ConfirmDialogViewModel(
                title, message,
                confirmLabel ?? Localization.Loc.Get("Common_Confirm"),
                cancelLabel ?? Localization.Loc.Get("Common_Cancel"),
                destructive,
                optionLabel: optionLabel ?? string.Empty,
                optionDefault: optionDefault);
            var dialog = new Views.Dialogs.ConfirmDialog { DataContext = vm };
            var result = await dialog.ShowDialog<bool?>(owner);
            var confirmed = result == true;
            // The option is reported only together with confirmation: if the user ticks the box
            // and then cancels, the result is (false, false).
            return new ConfirmWithOptionResult(Confirmed: confirmed, OptionEnabled: confirmed && vm.IsOptionChecked);
        });
    }

    public async Task ShowErrorAsync(string title, string message)
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetMainWindow();
            if (owner is null) return;
            // Reuses the confirm dialog in info-only mode, with Close as the confirm label and an
            // empty cancel label. The dialog's result is ignored.
            var vm = new ViewModels.ConfirmDialogViewModel(
                title, message,
                Localization.Loc.Get("Common_Close"),
                cancelLabel: "",
                destructive: false,
                infoOnly: true);
            var dialog = new Views.Dialogs.ConfirmDialog { DataContext = vm };
            await dialog.ShowDialog(owner);
        });
    }

    public async Task<PreflightDialogResult> ShowLaunchPreflightAsync(
        Project project, ProjectLaunchPreflight preflight)
    {
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetMainWindow();
            if (owner is null) return PreflightDialogResult.Cancel;

            var vm = new ViewModels.LaunchPreflightDialogViewModel(project, preflight);
            var dialog = new Views.Dialogs.LaunchPreflightDialog
            {
                DataContext = vm
            };
            var result = await dialog.ShowDialog<PreflightDialogResult?>(owner);
            // A null result, meaning the window was closed without a choice, maps to Cancel, the
            // same value returned when there is no owner.
            return result ?? PreflightDialogResult.Cancel;
        });
    }

    public async Task<string?> PickContainerAsync()
    {
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetMainWindow();
            if (owner is null) return null;

            var vm = new ContainerPickerDialogViewModel(_docker, _loggerFactory.CreateLogger<ContainerPickerDialogViewModel>());
            // The load is started but not awaited, so the dialog opens at once while containers
            // are still loading.
            var dialog = new ContainerPickerDialog { DataContext = vm };

            // Kick off the initial load.
            _ = vm.LoadAsync();

            // The view model raises CloseRequested with the picked ID,
            // which becomes the dialog result.
            vm.CloseRequested += (_, id) =>
            {
                // The ID passed to Close becomes the value returned by ShowDialog below. Closing
                // the window any other way gives null.
                dialog.Close(id);
            };

            return await dialog.ShowDialog<string?>(owner);
        });
    }

    /// <summary>
    /// Typed as TopLevel so callers can reach StorageProvider. Returns the same window as
    /// GetMainWindow, or null outside the classic desktop lifetime.
    /// </summary>
    private static TopLevel? GetTopLevel()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }

    /// <summary>
    /// Used as the owner for every modal dialog here. Null when the lifetime is not classic desktop
    /// or no main window is set.
    /// </summary>
    private static Avalonia.Controls.Window? GetMainWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }
}
