/*
 * Stores a project and finished runs in a temporary database, then drives the Session detail and
 * Session comparison view models, checking their labels, counts, paging and free-plan locks. The
 * constructor saves the project first so that every run the helper stores can point at its id.
 * StoreRunAsync writes one session, ten per-minute interval snapshots and an optional number of
 * anomalies. A view model's Load returns before its data has arrived, so UntilAsync polls a
 * condition before each test asserts.
 */
using Avalonia;
using Avalonia.Headless;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The Session detail and Session comparison pages through their view models, as the program
/// builds them, on runs stored in a temporary database (free plan).
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class SessionPagesTests : DesktopTestHost
{
    private readonly Project _project;

    public SessionPagesTests()
        : base("sessions")
    {
        // The project lives in the host's temporary directory, and runs are stored against this
        // draft's Id.
        _project = Project.NewDraft("shop") with { Directory = _dir, LaunchCommand = "true" };
        // A constructor cannot await, so the save is blocked on, which makes the project exist
        // before any test stores runs.
        _provider.GetRequiredService<IProjectStore>().SaveAsync(_project).GetAwaiter().GetResult();
    }

    /// <summary>Stores a finished ten-minute run averaging <paramref name="cpu"/> percent CPU.</summary>
    private async Task<PersistedSession> StoreRunAsync(DateTimeOffset start, double cpu, int anomalies = 0)
    {
        // 300L << 20 is 300 × 1,048,576 bytes, that is 300 MB, and 200L << 20 is 200 MB, the
        // figure the detail page is expected to show as "200 MB".
        var session = new PersistedSession(
            Guid.NewGuid(), null,
            new LaunchRequest("true", [], _dir, null, null, false, true, LaunchSource.Gui),
            start, start.AddMinutes(10), 0, ThrottlingProfile.Unlimited, _project.Id,
            new SessionAggregateStats(600, cpu * 1.5, cpu, cpu * 1.2, 300L << 20, 200L << 20,
                1000, 1000, 1L << 20, 1L << 20, 2000, 2000, 2L << 20, 2L << 20));
        await _provider.GetRequiredService<ISessionStore>().SaveAsync(session);
        // Ten one-minute snapshots all carry the same cpu, so any average over them equals cpu: 40
        // gives "40 %".
        for (var i = 0; i < 10; i++)
            await _provider.GetRequiredService<ISessionIntervalStore>().SaveAsync(new SessionIntervalSnapshot(
                Guid.NewGuid(), session.Id, start.AddMinutes(i), 60, 60, cpu, cpu * 1.5, 200L << 20, 300L << 20,
                1, 1, null, null, 1000, 1000, 1000, 1000, 2000, 2000, 2000, 2000));
        // Every third anomaly (i = 0, 3, 6, 9) is a memory one and the rest are CPU ones, so 12
        // anomalies give 4 memory and 8 CPU, spaced 20 s apart.
        for (var i = 0; i < anomalies; i++)
            await _provider.GetRequiredService<IAnomalyStore>().SaveAsync(new Anomaly(
                Guid.NewGuid(), session.Id, _project.Id, AnomalyKind.Spike, i % 3 == 0 ? AnomalyMetric.MemoryAvg : AnomalyMetric.Cpu,
                start.AddSeconds(20 * i), AnomalySeverity.Warning, 3, 90, 40, "CPU 90 % against 40 %", "{}"));
        return session;
    }

    /// <summary>
    /// Polls up to 500 times at 10 ms, about five seconds, and the final assert fails the test if
    /// the condition never came true.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
            await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public Task DetailLoadsAStoredRunsAveragesAndPagesItsAnomalies() => HeadlessUi.RunAsync(async () =>
    {
        var run = await StoreRunAsync(DateTimeOffset.UtcNow.AddHours(-1), cpu: 40, anomalies: 12);
        var page = _provider.GetRequiredService<SessionDetailPageViewModel>();

        // Load starts the work without awaiting it, so the test waits for IsBusy to drop.
        page.Load(_project.Id, run.Id);
        await UntilAsync(() => !page.IsBusy);

        Assert.Equal("40 %", page.AvgCpuLabel);
        Assert.Equal("200 MB", page.AvgRamLabel);
        Assert.Equal((8, 4), (page.CpuSpikeCount, page.RamSpikeCount));
        // 12 anomalies show as 10 on the first page and 2 pages in all, so a page holds 10 and the
        // next one holds the remaining 2.
        Assert.Equal((10, 2), (page.VisibleAnomalies.Count, page.AnomaliesPageCount));
        page.GoNextAnomalyPageCommand.Execute(null);
        Assert.Equal(2, page.VisibleAnomalies.Count);
        // The memory filter keeps the four memory spikes on one page.
        page.SelectedAnomalyMetricFilter = 2;
        // The filter change also brings the page index back from 1 to 0.
        Assert.Equal((4, 1, 0), (page.VisibleAnomalies.Count, page.AnomaliesPageCount, page.AnomaliesPageIndex));
        Assert.All(page.VisibleAnomalies, a => Assert.Equal(AnomalyMetric.MemoryAvg, a.Metric));
    });

    [Fact]
    public Task DetailLocksTheComparedTabOnTheFreePlan() => HeadlessUi.RunAsync(async () =>
    {
        var run = await StoreRunAsync(DateTimeOffset.UtcNow.AddHours(-1), cpu: 40);
        var page = _provider.GetRequiredService<SessionDetailPageViewModel>();
        page.Load(_project.Id, run.Id);
        await UntilAsync(() => !page.IsBusy);

        // Tab index 2 is the compared tab, which the free plan is expected to show locked.
        page.SelectedTabIndex = 2;

        Assert.True(page.IsComparedLockedVisible);
        Assert.False(page.IsComparedRealContentVisible);
        Assert.False(page.IsSessionAvgTabSelected);
    });

    [Fact]
    public Task ComparisonOfRunsWhoseCpuDiffersReportsCpuAndTheFreePlanHidesTheVerdict() => HeadlessUi.RunAsync(async () =>
    {
        var start = DateTimeOffset.UtcNow.AddDays(-1);
        // The three runs differ only in CPU (10, 60 and 61 percent), with identical memory and I/O
        // figures, so CPU is the only metric a comparison can flag.
        await StoreRunAsync(start, cpu: 10);
        await StoreRunAsync(start.AddHours(1), cpu: 60);
        await StoreRunAsync(start.AddHours(2), cpu: 61);

        {
            var page = _provider.GetRequiredService<SessionComparisonPageViewModel>();
            page.Load(_project);
            // The session list fills in asynchronously, so the test waits until all three runs are
            // listed.
            await UntilAsync(() => page.Sessions.Count == 3);

            // The free plan compares two runs: ticking a third one unticks it.
            page.Sessions[2].IsSelected = true;
            page.Sessions[0].IsSelected = true;
            page.Sessions[1].IsSelected = true;
            Assert.Equal(2, page.SelectedCount);
            Assert.False(page.Sessions[1].IsSelected);

            // CompareCommand is asynchronous, and awaiting it makes the result ready for the
            // asserts below.
            await page.CompareCommand.ExecuteAsync(null);

            Assert.True(page.HasResult);
            Assert.True(page.RegressionDetected);
            Assert.Equal("1 metrics regressed: CPU", page.RegressionNote);
            Assert.True(page.IsVerdictLockVisible);
            Assert.False(page.IsVerdictRealVisible);
        }
    });

}
