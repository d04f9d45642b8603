/*
 * Checks the Monitor page's view model against projects that really run shell or Python scripts.
 * RunAndAttachAsync saves a project, starts it, and attaches the page. UntilAsync then pumps the
 * UI dispatcher while polling, so the page's posted updates to stats, processes, output, anomalies
 * and connections take effect. Each test then reads the page's properties or drives its commands.
 * The sample interval is shortened through the container's options so that history fills quickly.
 */
using Avalonia.Threading;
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
/// The Monitor page's view model as the program builds it, attached to real running scripts, on
/// the headless UI thread.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class MonitorPageTests : DesktopTestHost
{
    /// <summary>
    /// Sampling every 200 ms lets the tests see several CPU samples within about a second.
    /// </summary>
    public MonitorPageTests()
        : base("monitor", services => services.Configure<MonitoringOptions>(o => o.SampleInterval = TimeSpan.FromMilliseconds(200)))
    {
    }

    /// <summary>Runs <paramref name="command"/> as a project and opens its Monitor page.</summary>
    private async Task<MonitorPageViewModel> RunAndAttachAsync(string command)
    {
        var projects = _provider.GetRequiredService<ProjectManager>();
        var project = await projects.SaveAsync(Project.NewDraft("monitored") with { Directory = _dir, LaunchCommand = command });
        // The project starts as a GUI launch before the page attaches, so the page finds a session
        // already running.
        await projects.RunAsync(project, LaunchSource.Gui, plan: null);
        var monitor = _provider.GetRequiredService<MonitorPageViewModel>();
        await monitor.AttachToProjectAsync(project);
        return monitor;
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Unlike HeadlessUi.Until, this loop runs the dispatcher's queued jobs on each turn when
        // it is called on the UI thread, so posted updates land while it waits. It fails with
        // "timed out" after 20 s.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public Task AttachingToARunningSessionFillsStatsProcessesAndOutputAndStopEndsIt() => HeadlessUi.RunAsync(async () =>
    {
        // The script prints "started" once and then spins, so CPU use stays above zero and the
        // output has a known line.
        var monitor = await RunAndAttachAsync("echo started; while true; do :; done");

        Assert.True(monitor.IsMonitoring);
        Assert.False(monitor.ShowEmptyState);
        await UntilAsync(() => monitor.CpuHistory.Count >= 3 && monitor.Processes.Count > 0
                                && monitor.Terminal.Lines.Any(l => l.Text == "started"));
        Assert.True(monitor.CpuStats.Peak > 0);
        Assert.True(monitor.MemoryStats.Value > 0);
        // The stats card's current value is the newest point in the CPU history.
        Assert.Equal(monitor.CpuHistory[^1], monitor.CpuStats.Value);

        await monitor.StopCommand.ExecuteAsync(null);
        await UntilAsync(() => !monitor.IsMonitoring);
        Assert.StartsWith("Stopped", monitor.StatusText);
        Assert.True(monitor.ShowStartButton);
    });

    [Fact]
    public Task RunOnACommandThatEndsAtOnceEndsStopped() => HeadlessUi.RunAsync(async () =>
    {
        var projects = _provider.GetRequiredService<ProjectManager>();
        var project = await projects.SaveAsync(Project.NewDraft("quick") with { Directory = _dir, LaunchCommand = "true" });
        var monitor = _provider.GetRequiredService<MonitorPageViewModel>();
        // Attaching before anything runs leaves the page on the project with no session; the run
        // command then starts one.
        await monitor.AttachToProjectAsync(project);

        // The UI thread is held until the session's exit is recorded and the session disposed, as
        // when the command ends before the page has attached.
        using var exited = new ManualResetEventSlim();
        _provider.GetRequiredService<SessionManager>().SessionExited += (_, _) => exited.Set();
        var run = monitor.RunActiveProjectCommand.ExecuteAsync(null);
        // Wait blocks the UI thread itself, so the page's continuations cannot run until the exit
        // event has fired. The sleep adds time for the session to be disposed.
        Assert.True(exited.Wait(TimeSpan.FromSeconds(20)));
        Thread.Sleep(200);
        await run;
        // The final status carries the exit code of "true".
        await UntilAsync(() => monitor.StatusText == "Stopped · exit code 0");
        Assert.False(monitor.IsMonitoring);
        Assert.True(monitor.ShowStartButton);
    });

    [Fact]
    public Task ASpikeFromTheAnomalyHubShowsTheInlineAlertAndCountsOnceInItsSummary() => HeadlessUi.RunAsync(async () =>
    {
        // A script that mostly sleeps keeps the session alive without load, so only the published
        // anomaly drives the alert.
        var monitor = await RunAndAttachAsync("while true; do sleep 1; done");
        var hub = _provider.GetRequiredService<IAnomalyHub>();
        var session = monitor.ActiveSession!;
        var spike = new Anomaly(Guid.NewGuid(), session.Id, monitor.ActiveProject!.Id, AnomalyKind.Spike, AnomalyMetric.Cpu,
            DateTimeOffset.UtcNow, AnomalySeverity.Critical, 5, 90, 10, "+89% over the run's baseline", "{}");

        // The page posts each of its session's anomalies to the UI thread; a post made after the
        // page's, for each event, runs once the page has handled that event.
        var handled = 0;
        using (hub.Subscribe(_ => Dispatcher.UIThread.Post(() => handled++)))
        {
            // The same spike is published twice, then a copy for another session. The summary
            // still counts 1, so the repeat with the same Id and the other session's anomaly are
            // not added.
            hub.Publish(spike);
            hub.Publish(spike);
            hub.Publish(spike with { Id = Guid.NewGuid(), SessionId = Guid.NewGuid() });
            await UntilAsync(() => handled == 3);
        }

        Assert.Equal("CPU spike", monitor.InlineAlertTitle);
        // The message "+89% over the run's baseline" is split into the leading delta, "+89%", and
        // the remaining words.
        Assert.Equal("+89%", monitor.InlineAlertDeltaLabel);
        Assert.Equal("over the run's baseline", monitor.InlineAlertMessage);
        Assert.Equal(1, monitor.CpuCriticalSummary.Count);
        Assert.False(monitor.CpuHasNoSpikes);
        Assert.Single(monitor.CpuAnomaliesPage.Items);
        Assert.Equal(1, monitor.SpikeHeatmap.Total);

        // Starting from the Output tab shows that opening the alert switches to the CPU tab, and
        // that doing so hides the inline alert.
        monitor.SelectedTabIndex = MonitorPageViewModel.TabOutput;
        monitor.OpenInlineAlertTabCommand.Execute(null);
        Assert.True(monitor.IsCpuTabSelected);
        Assert.False(monitor.IsInlineAlertVisible);
    });

    [Fact]
    public Task TheConnectionFilterAndTheListeningSwitchNarrowTheList() => HeadlessUi.RunAsync(async () =>
    {
        // The script opens three sockets: a listener on an ephemeral loopback port, a client
        // connected to it, and the accepted server side. It then prints the listener's port and
        // sleeps, so all three stay open.
        var script = "import socket,time\ns=socket.socket();s.bind(('127.0.0.1',0));s.listen();c=socket.create_connection(s.getsockname());a=s.accept()\nprint(s.getsockname()[1],flush=True)\ntime.sleep(60)";
        File.WriteAllText(Path.Combine(_dir, "listen.py"), script);
        var monitor = await RunAndAttachAsync("exec python3 listen.py");
        // Waiting for the single output line makes sure the port has been printed.
        await UntilAsync(() => monitor.Connections.Count == 3 && monitor.Terminal.Lines.Count == 1);
        var port = monitor.Terminal.Lines.Single().Text;

        // Turning the switch off drops only the listener, leaving the client and the accepted
        // socket.
        monitor.ShowListeningConnections = false;
        Assert.Equal(2, monitor.Connections.Count);
        Assert.DoesNotContain(monitor.Connections, c => c.IsListening);

        monitor.ShowListeningConnections = true;
        Assert.Equal(3, monitor.Connections.Count);
        // A filter that matches no endpoint empties both the list and its count.
        monitor.ConnectionFilter = "no-such-peer";
        Assert.Empty(monitor.Connections);
        Assert.Equal(0, monitor.ConnectionCount);

        // The client's own port names the client socket and the server's accepted one, not the listener.
        monitor.ConnectionFilter = string.Empty;
        // The client is the socket whose remote end is the listener's port.
        var client = monitor.Connections.Single(c => c.RemoteEndpoint.EndsWith(":" + port));
        monitor.ConnectionFilter = " " + client.LocalEndpoint[client.LocalEndpoint.LastIndexOf(':')..] + " ";
        Assert.Equal(2, monitor.Connections.Count);
        Assert.Equal(2, monitor.ConnectionCount);
        Assert.DoesNotContain(monitor.Connections, c => c.IsListening);
    });
}

