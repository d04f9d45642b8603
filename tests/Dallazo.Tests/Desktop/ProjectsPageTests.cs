/*
 * Exercises the Projects page, its cards, the project editor, the launcher, the creation flow and
 * the settings dialog, all resolved from the program's container on a temporary database. A
 * recording dialog service replaces the real one, so tests decide each confirmation and can see
 * which dialogs appeared. Projects are saved directly through ProjectManager into subfolders that
 * Folder creates. The page must be reloaded before new projects show on it.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Desktop.ViewModels.Pages.Cards;
using Dallazo.Desktop.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The Projects page, its editor, launcher and settings dialog as the program builds them (on a
/// temporary database). Only the modal dialogs are answered by the test.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class ProjectsPageTests : DesktopTestHost
{
    private readonly AnsweringDialogs _dialogs;

    public ProjectsPageTests()
        : base("projects", services => services.AddSingleton<IDialogService, AnsweringDialogs>())
    {
        // The test's dialog service is registered after AddDallazoApp, so the container resolves
        // it instead of the program's. Reading it back lets tests set answers and see what was
        // shown.
        _dialogs = (AnsweringDialogs)_provider.GetRequiredService<IDialogService>();
    }

    private T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>The page, once the load its constructor starts has finished.</summary>
    private async Task<ProjectsPageViewModel> PageAsync()
    {
        var page = Get<ProjectsPageViewModel>();
        // Polls for up to 5 s (200 turns of 25 ms); the page is returned even if it is still busy.
        for (var i = 0; i < 200 && page.IsBusy; i++) await Task.Delay(25);
        return page;
    }

    private string Folder(string name, string? packageJson = null)
    {
        var path = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        if (packageJson is not null) File.WriteAllText(Path.Combine(path, "package.json"), packageJson);
        return path;
    }

    /// <summary>
    /// The default "sleep 30" keeps a launched project running for the length of a test.
    /// </summary>
    private Task<Project> SaveAsync(string name, string command = "sleep 30", string? packageJson = null) =>
        Get<ProjectManager>().SaveAsync(Project.NewDraft(name) with { Directory = Folder(name, packageJson), LaunchCommand = command });

    [Fact]
    public Task ANewProjectSavedFromTheEditorAppearsOnThePage() => HeadlessUi.RunAsync(async () =>
    {
        var page = await PageAsync();
        var editor = Get<ProjectEditorViewModel>();
        Project? closedWith = null;
        editor.CloseRequested += (_, p) => closedWith = p;
        editor.LoadDraft();

        // The package.json gives a name and a dev script, which SuggestFromFolderAsync turns into
        // the editor's name and launch command.
        var folder = Folder("webapp", """{"name":"webapp","scripts":{"dev":"vite"}}""");
        editor.Directory = folder;
        await editor.SuggestFromFolderAsync(folder);
        Assert.Equal("webapp", editor.Name);
        Assert.False(string.IsNullOrWhiteSpace(editor.LaunchCommand));

        // Saving closes the editor with the saved project; the page shows it only after
        // ReloadAsync.
        await editor.SaveCommand.ExecuteAsync(null);

        Assert.NotNull(closedWith);
        await page.ReloadAsync();
        var card = Assert.Single(page.Items);
        Assert.Equal("webapp", card.Name);
        Assert.Equal(folder, card.RootPath);
    });

    [Fact]
    public Task TheEditorRefusesAnEmptyName() => HeadlessUi.RunAsync(async () =>
    {
        var editor = Get<ProjectEditorViewModel>();
        editor.LoadDraft();
        editor.Directory = Folder("unnamed");
        editor.LaunchCommand = "sleep 1";
        // A name of only spaces counts as empty.
        editor.Name = "  ";

        await editor.SaveCommand.ExecuteAsync(null);

        Assert.NotNull(editor.ErrorMessage);
        Assert.Empty(await Get<ProjectManager>().ListAsync());
    });

    [Fact]
    public Task TheTextAndLanguageFiltersNarrowTheCards() => HeadlessUi.RunAsync(async () =>
    {
        var page = await PageAsync();
        // Only alpha has a package.json, so it is the only project with a detected language, and
        // the language list holds one option besides All.
        await SaveAsync("alpha", packageJson: """{"name":"alpha"}""");
        await SaveAsync("beta");
        await page.ReloadAsync();
        Assert.Equal(2, page.Items.Count);

        page.Filter = "alp";
        Assert.Equal("alpha", Assert.Single(page.Items).Name);

        // The text filter is cleared first, so that only the language narrows the list.
        page.Filter = "";
        page.SelectedLanguage = Assert.Single(page.AvailableLanguages, o => !o.IsAll);
        Assert.Equal("alpha", Assert.Single(page.Items).Name);
    });

    [Fact]
    public Task ARunThroughTheLauncherStartsASessionAndASecondRunReturnsIt() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SaveAsync("runner");
        var launcher = Get<IProjectLauncher>();
        var sessions = Get<SessionManager>();

        var session = await launcher.LaunchAsync(project);

        Assert.NotNull(session);
        Assert.Same(session, sessions.GetActiveSessionForProject(project.Id));
        // A second launch of a running project returns the same session instead of starting
        // another.
        Assert.Same(session, await launcher.LaunchAsync(project));

        var card = new ProjectCardViewModel(project, Get<ProjectManager>(), sessions, Get<IProjectInspector>(),
            Get<INavigationService>(), Get<IServiceProviderAccessor>());
        Assert.True(card.IsRunning);
        // Continuations run asynchronously, so setting the result from the exit event does not run
        // the rest of the test inside that handler.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        sessions.SessionExited += (_, _) => exited.TrySetResult();
        await card.StopCommand.ExecuteAsync(null);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The card is refreshed after the exit, before its running state is read.
        card.RefreshRunningState();
        Assert.False(card.IsRunning);
    });

    [Fact]
    public Task APreflightWithErrorsIsShownAndNothingRuns() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SaveAsync("gone");
        // Deleting the folder makes the preflight find errors.
        Directory.Delete(project.Directory);

        // The recording dialog answers Launch, yet the launch returns null and no session starts.
        Assert.Null(await Get<IProjectLauncher>().LaunchAsync(project));
        Assert.Single(_dialogs.Preflights);
        Assert.Empty(Get<SessionManager>().ActiveSessions);
    });

    [Fact]
    public Task TheProjectCapStopsCreationOnTheFreePlan() => HeadlessUi.RunAsync(async () =>
    {
        // The free plan allows one project, so once "first" is saved the creation flow must
        // refuse.
        Assert.Equal(1, Get<IFeatureGate>().MaxProjects);
        await SaveAsync("first");
        _dialogs.ConfirmAnswer = true;

        // The confirm is answered yes, and the flow leads to the Settings page instead of creating
        // a project.
        Assert.Null(await Get<ProjectCreationFlow>().CreateNewAsync());

        Assert.Single(_dialogs.Confirms);
        Assert.IsType<SettingsPageViewModel>(Get<INavigationService>().CurrentPage);
        Assert.Single(await Get<ProjectManager>().ListAsync());
    });

    [Fact]
    public Task RemovingKeepsTheProjectForRetentionUnlessTheOptionIsChecked() => HeadlessUi.RunAsync(async () =>
    {
        var kept = await SaveAsync("kept");
        var gone = await SaveAsync("gone");
        var store = Get<IProjectStore>();
        ProjectCardViewModel Card(Project p) => new(p, Get<ProjectManager>(), Get<SessionManager>(),
            Get<IProjectInspector>(), Get<INavigationService>(), Get<IServiceProviderAccessor>());

        // Removing with the option off leaves "kept" in the store, where GetAnyAsync still finds
        // it. "gone", removed with the option on, is deleted for good. ListAsync shows neither.
        _dialogs.OptionAnswer = new ConfirmWithOptionResult(Confirmed: true, OptionEnabled: false);
        await Card(kept).RemoveCommand.ExecuteAsync(null);
        _dialogs.OptionAnswer = new ConfirmWithOptionResult(Confirmed: true, OptionEnabled: true);
        await Card(gone).RemoveCommand.ExecuteAsync(null);

        Assert.Empty(await Get<ProjectManager>().ListAsync());
        Assert.NotNull(await store.GetAnyAsync(kept.Id));
        Assert.Null(await store.GetAnyAsync(gone.Id));
    });

    [Fact]
    public Task SavingSettingsStoresTheNewValues() => HeadlessUi.RunAsync(async () =>
    {
        // The runtime pin is set before the settings dialog loads, so the test also shows that
        // saving keeps a field the dialog did not change.
        var pin = new RuntimeSelection(RuntimeKind.Python, "/usr/bin/python3", "3.11.2");
        var project = await Get<ProjectManager>().SaveAsync(
            (await SaveAsync("tuned")) with { Runtime = pin });
        var settings = Get<ProjectSettingsViewModel>();
        Project? closedWith = null;
        settings.CloseRequested += (_, p) => closedWith = p;
        settings.Load(project);

        // The memory limit applies only once unlimited is off. 512 MB is stored as 512 × 1024 ×
        // 1024 = 536,870,912 bytes.
        settings.IsMemoryUnlimited = false;
        settings.MemoryMb = 512;
        settings.ScorePrivateMemory = true;
        settings.IntervalSnapshotSeconds = 30;
        await settings.SaveCommand.ExecuteAsync(null);

        Assert.NotNull(closedWith);
        var stored = await Get<IProjectStore>().GetAsync(project.Id);
        Assert.NotNull(stored);
        Assert.Equal(512L * 1024 * 1024, stored.Throttling.MemoryBytes);
        Assert.True(stored.ScorePrivateMemory);
        Assert.Equal(30, stored.IntervalSnapshotSeconds);
        Assert.Equal(pin, stored.Runtime);
    });

    /// <summary>Answers the modal dialogs the way the test sets, and records what was shown.</summary>
    private sealed class AnsweringDialogs : IDialogService
    {
        /// <summary>
        /// By default the dialogs refuse: ConfirmAnswer is false, and OptionAnswer is neither
        /// confirmed nor checked, until a test sets them.
        /// </summary>
        public bool ConfirmAnswer { get; set; }
        public ConfirmWithOptionResult OptionAnswer { get; set; } = new(false, false);
        public List<string> Confirms { get; } = new();
        public List<ProjectLaunchPreflight> Preflights { get; } = new();

        /// <summary>
        /// The pickers return null, as if cancelled.
        /// </summary>
        public Task<string?> PickExecutableAsync() => Task.FromResult<string?>(null);

        public Task<bool> ConfirmAsync(string title, string message, string? confirmLabel = null, string? cancelLabel = null, bool destructive = false)
        {
            Confirms.Add(title);
            return Task.FromResult(ConfirmAnswer);
        }

        public Task<ConfirmWithOptionResult> ConfirmWithOptionAsync(string title, string message, string optionLabel,
            bool optionDefault = false, string? confirmLabel = null, string? cancelLabel = null, bool destructive = false) =>
            Task.FromResult(OptionAnswer);

        public Task ShowErrorAsync(string title, string message) => Task.CompletedTask;

        public Task<PreflightDialogResult> ShowLaunchPreflightAsync(Project project, ProjectLaunchPreflight preflight)
        {
            // Records the preflight and answers Launch every time.
            Preflights.Add(preflight);
            return Task.FromResult(PreflightDialogResult.Launch);
        }

        public Task<string?> PickContainerAsync() => Task.FromResult<string?>(null);
    }
}
