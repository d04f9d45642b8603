/*
 * Builds the Project history page's view model from the test host's container and checks it
 * against sessions written straight into the session store. SeedAsync stores a project and
 * finished runs at chosen ages. LoadAsync starts the page's load and polls until the rows arrive.
 * Each test then reads or changes the page's properties on the shared headless UI thread.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The Project history page's view model as the program builds it, on sessions stored in a
/// temporary database (free plan: the sign-in stand-in refuses, so no licence is held).
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class HistoryPageTests : DesktopTestHost
{
    public HistoryPageTests()
        : base("history")
    {
    }

    /// <summary>A project with one finished run at each of the given ages (in days).</summary>
    private async Task<Project> SeedAsync(params double[] agesInDays)
    {
        // The project lives in the host's temporary folder with the command "true", so it can be
        // saved; no run of it is started here.
        var project = await _provider.GetRequiredService<ProjectManager>()
            .SaveAsync(Project.NewDraft("history") with { Directory = _dir, LaunchCommand = "true" });
        var store = _provider.GetRequiredService<ISessionStore>();
        foreach (var age in agesInDays)
        {
            // An age of 1.5 gives a run that started 36 hours ago and, from the next line, ended
            // five minutes later. Each run gets a fresh Guid, so none overwrites another.
            var started = DateTimeOffset.UtcNow.AddDays(-age);
            await store.SaveAsync(new PersistedSession(
                Guid.NewGuid(), "run",
                new LaunchRequest("true", [], _dir, null, null, false, true, LaunchSource.Cli),
                started, started.AddMinutes(5), 0, ThrottlingProfile.Unlimited, project.Id,
                new SessionAggregateStats(10, 20, 10, 15, 200_000_000, 100_000_000, null, null, null, null, null, null, 1000, 2000)));
        }
        return project;
    }

    private static async Task<ProjectHistoryPageViewModel> LoadAsync(ProjectHistoryPageViewModel page, Project project, int expectedRows)
    {
        // Load returns without awaiting its work. The loop below polls every 20 ms, for up to 10
        // s, until the page is idle and holds the expected number of rows.
        page.Load(project);
        var until = DateTime.UtcNow.AddSeconds(10);
        while ((page.IsBusy || page.SessionRows.Count != expectedRows) && DateTime.UtcNow < until)
            await Task.Delay(20);
        // On timeout the loop just ends, and this check reports the row count that was reached.
        Assert.Equal(expectedRows, page.SessionRows.Count);
        return page;
    }

    [Fact]
    public Task TheTableShowsTheNewestRunsAndFiltersByWindow() => HeadlessUi.RunAsync(async () =>
    {
        // Twelve runs, aged 1 to 80 days; the ten newest are those from 1 to 60 days old.
        var project = await SeedAsync(1, 2, 3, 12, 15, 20, 25, 40, 50, 60, 70, 80);
        var page = await LoadAsync(_provider.GetRequiredService<ProjectHistoryPageViewModel>(), project, 10);

        // The free plan shows the ten newest runs, on one page, with the cap banner.
        Assert.Equal(1, page.SessionPageCount);
        Assert.False(page.CanGoNextSessionPage);
        Assert.True(page.IsSessionCapBannerVisible);
        Assert.True(page.SessionRows[0].Session.StartedAt > page.SessionRows[^1].Session.StartedAt);

        // Filters apply at once, with no reload. Index 1 keeps only the runs aged 1, 2 and 3 days,
        // so its window ends somewhere between 3 and 12 days back.
        page.SelectedSessionFilterIndex = 1;
        Assert.Equal(3, page.SessionRows.Count);
        page.SelectedSessionFilterIndex = 2;
        // Index 2 keeps the seven runs under 30 days (ages 1 to 25), which the next line checks
        // against their start times.
        Assert.Equal(7, page.SessionRows.Count);
        Assert.All(page.SessionRows, r => Assert.True(r.Session.StartedAt >= DateTimeOffset.UtcNow.AddDays(-30)));
    });

    [Fact]
    public Task ExcludingASessionStoresTheFlag() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SeedAsync(1, 2);
        var page = await LoadAsync(_provider.GetRequiredService<ProjectHistoryPageViewModel>(), project, 2);
        var row = page.SessionRows[0];

        await page.ToggleSessionExclusionCommand.ExecuteAsync(row);

        // Both the stored flag and the row on the page are checked, so the toggle must update its
        // row as well as the store.
        var stored = await _provider.GetRequiredService<ISessionStore>().LoadForProjectAsync(project.Id, 10);
        Assert.True(stored.Single(s => s.Id == row.Session.Id).ExcludedFromHealth);
        Assert.True(page.SessionRows.Single(r => r.Session.Id == row.Session.Id).IsExcludedFromHealth);
    });

    [Fact]
    public Task TheFreePlanShowsTheVerdictTabsLocked() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SeedAsync(1, 2, 3, 4);
        var page = await LoadAsync(_provider.GetRequiredService<ProjectHistoryPageViewModel>(), project, 4);
        var raised = new List<string?>();
        // The handler is attached after loading, so only notifications from the tab switch are
        // recorded.
        page.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.True(page.IsBaselineTabSelected);
        Assert.True(page.IsBaselineBannerVisible);
        Assert.False(page.CanSeeTrendCharts);
        Assert.Equal(string.Empty, page.BaselineCpuTrendText);

        page.SelectedBaselineTabIndex = 1;
        // The notification must be raised, not only the value changed, for a bound view to show
        // the lock.
        Assert.Contains(nameof(page.IsHealthLockedVisible), raised);
        Assert.True(page.IsHealthLockedVisible);
        Assert.False(page.IsHealthRealContentVisible);
        Assert.False(page.IsRegressionBannerVisible);
    });

    [Fact]
    public Task ARunRecoveredAsOrphanedIsListed() => HeadlessUi.RunAsync(async () =>
    {
        var project = await SeedAsync();
        var store = _provider.GetRequiredService<ISessionStore>();
        // This run has no end time and no exit result, like one left behind when the program
        // stopped. Recovery at the current time then marks it as orphaned.
        await store.SaveAsync(new PersistedSession(Guid.NewGuid(), "run", new LaunchRequest("true", [], _dir, null, null, false, true, LaunchSource.Cli),
            DateTimeOffset.UtcNow.AddDays(-1), null, null, ThrottlingProfile.Unlimited, project.Id));
        await store.RecoverOrphanedSessionsAsync(DateTimeOffset.UtcNow);

        var page = await LoadAsync(_provider.GetRequiredService<ProjectHistoryPageViewModel>(), project, 1);

        Assert.True(page.SessionRows[0].Session.WasOrphaned);
    });
}
