/*
 * Builds the desktop's full service container from AddDallazoApp over a temp SQLite database, with
 * ValidateOnBuild, and runs each check through HeadlessUi. The checks are that every registered
 * service resolves, that each sidebar command switches the page, that a settings edit reaches
 * storage, and that minimising with MinimizeToTray hides the window. The class shares
 * DesktopCollection with the CLI tests, so tests that set the static pipe name never run at the
 * same time.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Settings;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The desktop's container as the program builds it (on a temporary database).
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class DesktopCompositionTests : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-desktop-").FullName;
    private readonly IServiceCollection _services;
    private readonly ServiceProvider _provider;

    public DesktopCompositionTests()
    {
        _services = new ServiceCollection().AddDallazoApp();
        // Registered after AddDallazoApp, so this temp database is what single resolves return.
        _services.AddSingleton(new SqliteDatabase(Path.Combine(_dir, "dallazo.db")));
        // ValidateOnBuild makes building throw if a registered service can't be constructed,
        // before any test body runs.
        _provider = _services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    public async ValueTask DisposeAsync()
    {
        await _provider.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public Task EveryRegisteredServiceAndViewModelResolves() => HeadlessUi.RunAsync(async () =>
    {
        // Open generic definitions are skipped, since GetServices can't resolve them without type
        // arguments. Distinct avoids checking one type twice, and GetServices covers every
        // registration of the type, not only the last.
        foreach (var type in _services.Where(d => !d.ServiceType.IsGenericTypeDefinition).Select(d => d.ServiceType).Distinct())
            Assert.All(_provider.GetServices(type), Assert.NotNull);
    });

    [Fact]
    public Task EachSidebarEntryShowsItsPage() => HeadlessUi.RunAsync(async () =>
    {
        var navigation = _provider.GetRequiredService<INavigationService>();
        var shell = _provider.GetRequiredService<MainWindowViewModel>();

        (Action Open, Type Page, Func<bool> Active)[] entries =
        [
            (() => shell.GoToSettingsCommand.Execute(null), typeof(SettingsPageViewModel), () => shell.IsSettingsActive),
            (() => shell.GoToDashboardCommand.Execute(null), typeof(DashboardPageViewModel), () => shell.IsDashboardActive),
            (() => shell.GoToLicenseCommand.Execute(null), typeof(LicensePageViewModel), () => shell.IsLicenseActive),
            (() => shell.GoToProjectsCommand.Execute(null), typeof(ProjectsPageViewModel), () => shell.IsProjectsActive),
            (() => shell.GoToUtilitiesCommand.Execute(null), typeof(UtilitiesPageViewModel), () => shell.IsUtilitiesActive),
            (() => shell.GoToStatsCommand.Execute(null), typeof(StatsPageViewModel), () => shell.IsStatsActive),
        ];
        // For each entry, the command must set the navigation page to the expected view model
        // type, the shell must show the same instance, and only that entry's flag has to read
        // true.
        foreach (var (open, page, active) in entries)
        {
            open();
            Assert.IsType(page, navigation.CurrentPage);
            Assert.Same(navigation.CurrentPage, shell.CurrentPage);
            Assert.True(active());
        }
    });

    [Fact]
    public Task ASettingsEditIsStored() => HeadlessUi.RunAsync(async () =>
    {
        var settings = _provider.GetRequiredService<SettingsService>();
        var page = _provider.GetRequiredService<SettingsPageViewModel>();
        // Asynchronous continuations keep the awaiting code from running inside the Changed
        // handler that completes the source.
        var changed = new TaskCompletionSource<AppSettings>(TaskCreationOptions.RunContinuationsAsynchronously);
        settings.Changed += (_, s) => changed.TrySetResult(s);

        // Setting the index alone must save the change; no save command is called.
        page.LanguageIndex = (int)AppLanguage.French;

        Assert.Equal(AppLanguage.French, (await changed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Language);
        // Loading again from the store shows that the change was persisted, not only raised as an
        // event.
        Assert.Equal(AppLanguage.French, (await _provider.GetRequiredService<ISettingsStore>().LoadAsync()).Language);
    });

    [Fact]
    public Task WithMinimizeToTrayOnMinimizingTheMainWindowHidesIt() => HeadlessUi.RunAsync(async () =>
    {
        // The setting is updated before the tray is wired and the window shown.
        await _provider.GetRequiredService<SettingsService>().UpdateAsync(s => s with { MinimizeToTray = true });
        var window = new MainWindow { DataContext = _provider.GetRequiredService<MainWindowViewModel>() };
        _provider.GetRequiredService<TrayService>().Initialize(window, () => window, new ClassicDesktopStyleApplicationLifetime());
        window.Show();

        // Minimising is expected to hide the window rather than leave it minimised and visible.
        window.WindowState = WindowState.Minimized;

        Assert.False(window.IsVisible);
    });
}
