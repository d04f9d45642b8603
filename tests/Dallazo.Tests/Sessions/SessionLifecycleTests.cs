/*
 * End-to-end session tests that build the real Core and Linux service registrations over a SQLite
 * file in a per-instance temp folder. Projects are saved and run through ProjectManager. The
 * stored session, interval and project records are then read back through their stores.
 * WaitForExitEventAsync subscribes to SessionExited before starting the run, so a session that
 * exits immediately is not missed.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.DependencyInjection;
using Dallazo.Core.Linux.DependencyInjection;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Sessions;

/// <summary>
/// Runs real scripts through the Core and Linux registrations, as the desktop joins them.
/// </summary>
public sealed class SessionLifecycleTests : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-sessions-").FullName;
    private readonly ServiceProvider _provider;

    public SessionLifecycleTests()
    {
        var services = new ServiceCollection()
            .AddLogging()
            .AddDallazoCore()
            .AddDallazoLinux();
        services.AddSingleton(new SqliteDatabase(Path.Combine(_dir, "dallazo.db")));
        // At 200 ms, the eight samples the first test waits for arrive in about 1.6 s.
        services.Configure<MonitoringOptions>(o => o.SampleInterval = TimeSpan.FromMilliseconds(200));
        _provider = services.BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        await _provider.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<Project> SaveProjectAsync(string command)
    {
        // IntervalSnapshotSeconds of 1 lets interval records appear even in a run lasting a few
        // seconds.
        var project = Project.NewDraft("script") with
        {
            Directory = _dir,
            LaunchCommand = command,
            IntervalSnapshotSeconds = 1,
        };
        return await _provider.GetRequiredService<ProjectManager>().SaveAsync(project);
    }

    private async Task<IProcessSession> WaitForExitEventAsync(SessionManager sessions, Func<Task<IProcessSession>> start)
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the event handler.
        var exited = new TaskCompletionSource<IProcessSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first exit, and any later exit of another session is ignored.
        sessions.SessionExited += (_, s) => exited.TrySetResult(s);
        await start();
        return await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task RunSampleStopStoresAManualStopWithAggregatesAndIntervals()
    {
        var projects = _provider.GetRequiredService<ProjectManager>();
        var sessions = _provider.GetRequiredService<SessionManager>();
        var hub = _provider.GetRequiredService<IMonitoringHub>();
        // Loops forever, so only StopAsync ends this session.
        var project = await SaveProjectAsync("echo started; while true; do :; done");
        var started = new TaskCompletionSource<IProcessSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        sessions.SessionStarted += (_, s) => started.TrySetResult(s);

        IProcessSession? session = null;
        await WaitForExitEventAsync(sessions, async () =>
        {
            session = await projects.RunAsync(project, LaunchSource.Gui, plan: null);
            Assert.Same(session, await started.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // A second run while the project's session is active returns that same session instead
            // of starting another.
            Assert.Same(session, await projects.RunAsync(project, LaunchSource.Gui, plan: null));

            var samples = 0;
            var enough = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var sub = hub.Subscribe(session.Id, _ => { if (Interlocked.Increment(ref samples) >= 8) enough.TrySetResult(); });
            // Eight samples at the 200 ms interval take about 1.6 s, well within the 15 s limit.
            await enough.Task.WaitAsync(TimeSpan.FromSeconds(15));
            await sessions.StopAsync(session.Id);
            return session;
        });

        // Single proves that exactly one session was stored, so the repeated RunAsync created no
        // extra record.
        var stored = (await _provider.GetRequiredService<ISessionStore>().LoadForProjectAsync(project.Id, 10)).Single();
        Assert.Equal(session!.Id, stored.Id);
        Assert.NotNull(stored.ExitedAt);
        Assert.True(stored.Aggregates!.SampleCount >= 8);
        Assert.True(stored.Aggregates.PeakCpuPercent > 0);
        Assert.True(stored.Aggregates.PeakMemoryBytes > 0);
        Assert.Equal(SessionOutcome.ManualStop, SessionOutcomeClassifier.Classify(stored));
        Assert.NotEmpty(await _provider.GetRequiredService<ISessionIntervalStore>().LoadForSessionAsync(stored.Id));
        // Once exited, the project no longer has an active session.
        Assert.Null(sessions.GetActiveSessionForProject(project.Id));
    }

    [Fact]
    public async Task ScriptThatFailsAtOnceIsStoredAsCrashedEarly()
    {
        var projects = _provider.GetRequiredService<ProjectManager>();
        // Exits with 3 immediately, which is what the CrashedEarly outcome is checked against.
        var project = await SaveProjectAsync("exit 3");

        await WaitForExitEventAsync(_provider.GetRequiredService<SessionManager>(),
            () => projects.RunAsync(project, LaunchSource.Gui, plan: null));

        var stored = (await _provider.GetRequiredService<ISessionStore>().LoadForProjectAsync(project.Id, 10)).Single();
        Assert.Equal(3, stored.ExitCode);
        Assert.Equal(SessionOutcome.CrashedEarly, SessionOutcomeClassifier.Classify(stored));
    }

    [Fact]
    public async Task NginxProjectServesItsPhpPageThroughTheGeneratedConfig()
    {
        // The page prints 42, which is the body the test expects.
        File.WriteAllText(Path.Combine(_dir, "index.php"), "<?php echo 6 * 7;");
        // Run as root, nginx serves through workers that run as nobody.
        File.SetUnixFileMode(_dir, (UnixFileMode)Convert.ToInt32("755", 8));
        var projects = _provider.GetRequiredService<ProjectManager>();
        var project = await projects.SaveAsync(Project.NewDraft("site") with { Directory = _dir, WebServer = WebServerProfile.NginxFpm() });
        // The preflight plan carries the generated server setup and the PreviewUrl that the test
        // requests.
        var plan = (await projects.PreflightAsync(project)).Plan!;
        var session = await projects.RunAsync(project, LaunchSource.Gui, plan);
        try
        {
            using var http = new HttpClient();
            string? body = null;
            // Polls up to 50 times with 200 ms pauses after failed requests, about 10 s in all,
            // and stops early if the session leaves Running.
            for (var i = 0; i < 50 && body is null && session.State == SessionState.Running; i++)
            {
                try { body = await http.GetStringAsync(plan.PreviewUrl); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.Equal("42", body);
        }
        finally
        {
            // Stopped in finally so the server does not outlive a failed assertion.
            await _provider.GetRequiredService<SessionManager>().StopAsync(session.Id);
        }
    }

    [Fact]
    public async Task RunStartsFromTheStoredProjectAndKeepsWhatWasSavedSinceTheCallerLoadedIt()
    {
        var projects = _provider.GetRequiredService<ProjectManager>();
        var loaded = await SaveProjectAsync("exit 3");
        // The stored command is now "exit 5", while loaded still holds "exit 3".
        await projects.SaveAsync(loaded with { LaunchCommand = "exit 5" });

        await WaitForExitEventAsync(_provider.GetRequiredService<SessionManager>(),
            () => projects.RunAsync(loaded, LaunchSource.Gui, plan: null));

        // Exit code 5 shows that RunAsync used the stored project, not the stale copy it was
        // passed.
        Assert.Equal(5, (await _provider.GetRequiredService<ISessionStore>().LoadForProjectAsync(loaded.Id, 10)).Single().ExitCode);
        var stored = await _provider.GetRequiredService<IProjectStore>().GetAsync(loaded.Id);
        Assert.Equal("exit 5", stored!.LaunchCommand);
        // The run records LastRunAt without overwriting the command saved after loading.
        Assert.NotNull(stored.LastRunAt);
    }

    [Fact]
    public async Task SoftDeletedProjectIsGoneFromTheListAndComesBackBySavingItsFolder()
    {
        var projects = _provider.GetRequiredService<ProjectManager>();
        var project = await SaveProjectAsync("true");

        await projects.DeleteAsync(project.Id, permanent: false);

        Assert.DoesNotContain(await projects.ListAsync(), p => p.Id == project.Id);
        // Saving a new draft for the same Directory brings back the soft-deleted project under its
        // old Id.
        var revived = await projects.SaveAsync(Project.NewDraft("again") with { Directory = _dir, LaunchCommand = "true" });
        Assert.Equal(project.Id, revived.Id);
    }

    [Fact]
    public async Task PreflightOfAProjectWithoutCommandIsBlocked()
    {
        // No LaunchCommand is set, which is what blocks preflight.
        var project = Project.NewDraft("empty") with { Directory = _dir };

        var preflight = await _provider.GetRequiredService<ProjectManager>().PreflightAsync(project);

        Assert.True(preflight.HasErrors);
        Assert.False(preflight.CanLaunch);
    }
}
