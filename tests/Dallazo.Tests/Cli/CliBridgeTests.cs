/*
 * Hosts the desktop's IPC server inside the test process and talks to it over a pipe name that is
 * fresh for each test. The server is built from the Core and Linux registrations, over a temp
 * SQLite database, with a 200 ms sample interval and no-op window and overlay services. Most tests
 * send CliRequest records through IpcClient and check the exact order of the CliEvent stream that
 * comes back. The shell test writes newline-delimited JSON on a raw pipe instead.
 * CliProtocol.PipeName is static, so it is set before the server starts, and the collection runs
 * these tests one at a time.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Dallazo.Core.Cli;
using Dallazo.Core.DependencyInjection;
using Dallazo.Core.Linux.DependencyInjection;
using Dallazo.Core.Models;
using Dallazo.Core.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Cli;

/// <summary>
/// The desktop's <see cref="IpcServer"/> with the program's own <see cref="CliBridge"/>, built from
/// the Core and Linux registrations over a temp database, answering on a private pipe name.
/// </summary>
[Collection(CliPipeCollection.Name)]
public sealed class CliBridgeTests : IAsyncDisposable
{
    /// <summary>
    /// Bounds every wait in this class: each Bounded token, each UntilAsync poll and the wait for
    /// the CLI's exit code.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Each test instance gets its own folder, which holds both the project folder and the database
    /// file; DisposeAsync deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-cli-").FullName;
    private readonly string _project;
    private readonly ServiceProvider _provider;

    public CliBridgeTests()
    {
        // This must come before Start below, so that the server listens on the same name the
        // client connects to.
        CliProtocol.PipeName = CliPipeCollection.PrivatePipeName();
        _project = Directory.CreateDirectory(Path.Combine(_dir, "proj")).FullName;
        var services = new ServiceCollection()
            .AddLogging()
            .AddDallazoCore()
            .AddDallazoLinux();
        // With the default container, a single resolve returns the last registration for a type,
        // so this database and the two no-op services below are the ones that get used.
        services.AddSingleton(new SqliteDatabase(Path.Combine(_dir, "dallazo.db")));
        // A short interval lets the status test see a stored sample within a few polls instead of
        // waiting a full default period.
        services.Configure<MonitoringOptions>(o => o.SampleInterval = TimeSpan.FromMilliseconds(200));
        // These stand in for the UI, so the server runs without a window or an overlay.
        services.AddSingleton<IMainWindowActivator, NoWindow>();
        services.AddSingleton<IGlobalOverlayControl, NoOverlay>();
        _provider = services.BuildServiceProvider();
        // Start returns before its first listener is guaranteed to be up; the ping test waits on
        // IsServerAliveAsync for that reason.
        _provider.GetRequiredService<IpcServer>().Start();
    }

    public async ValueTask DisposeAsync()
    {
        // The provider goes first, so the server and the other singletons it created are disposed
        // before their folder is removed.
        await _provider.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>A token that ends a wait that would otherwise run until CI's time limit.</summary>
    private static CancellationToken Bounded => new CancellationTokenSource(Patience).Token;

    /// <summary>
    /// Collects every event of one request until the server ends the stream. Because of the Bounded
    /// token, a stream that never ends throws after Patience instead of hanging the run.
    /// </summary>
    private static async Task<List<CliEvent>> SendAsync(CliRequest request)
    {
        var events = new List<CliEvent>();
        await foreach (var ev in IpcClient.StreamAsync(request, ct: Bounded))
            events.Add(ev);
        return events;
    }

    /// <summary>Polls <paramref name="probe"/> until it gives a value, failing after <see cref="Patience"/>.</summary>
    private static async Task<T> UntilAsync<T>(Func<Task<T?>> probe) where T : class
    {
        // One deadline covers the whole poll rather than each try. Each probe's own SendAsync is
        // bounded separately.
        var ct = Bounded;
        while (true)
        {
            // The empty property pattern matches any non-null result, so a probe that returns null
            // means "not yet, keep polling".
            if (await probe() is { } value) return value;
            // After Patience the delay throws TaskCanceledException, and that exception is how a
            // poll that never succeeds fails the test.
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// NameArg names the project "demo", which is how every later request in these tests addresses
    /// it.
    /// </summary>
    private CliStartRequest Start(string command) => new(_project, command, NameArg: "demo");

    /// <summary>
    /// Both Single calls throw unless there is exactly one list event and exactly one project in
    /// it.
    /// </summary>
    private static async Task<CliProjectInfo> ListedAsync() =>
        (await SendAsync(new CliListRequest())).OfType<CliProjectListEvent>().Single().Projects.Single();

    /// <summary>History once the newest session has been stored with its exit.</summary>
    private static Task<List<CliHistorySessionEvent>> FinishedHistoryAsync(int sessions) => UntilAsync(async () =>
    {
        var rows = (await SendAsync(new CliHistoryRequest("demo", 10))).OfType<CliHistorySessionEvent>().ToList();
        // A session can be listed before its exit is stored, so the poll waits for both the
        // expected row count and an ExitedAt on every row.
        return rows.Count == sessions && rows.All(r => r.ExitedAt is not null) ? rows : null;
    });

    /// <summary>Started, then every line the command wrote at once, in order, then the exit code and done.</summary>
    private static void AssertStreamedEveryLine(List<CliEvent> events, int exitCode)
    {
        Assert.IsType<CliSessionStartedEvent>(events[0]);
        // The range drops the first event and the last two. For started + 500 log lines + exited +
        // done there are 503 events, and indices 1 to 500 must read "1" through "500", as seq 1
        // 500 prints them.
        Assert.Equal(Enumerable.Range(1, 500).Select(i => i.ToString()), events[1..^2].Select(e => Assert.IsType<CliLogEvent>(e).Line));
        // Record equality, so the exit code itself is compared.
        Assert.Equal(new CliSessionExitedEvent(exitCode), events[^2]);
        Assert.IsType<CliDoneEvent>(events[^1]);
    }

    [Fact]
    public async Task PingAfterALivenessProbeIsAnsweredAndEndsWithDone()
    {
        // Start opens its first listener in the background, as DesktopBoot's polling expects.
        var starting = Bounded;
        // Spins with no delay until the probe succeeds; the starting token passed to each probe is
        // what bounds the wait.
        while (!await IpcClient.IsServerAliveAsync(starting)) { }

        // As every CLI verb does: probe, then send the request straight away; a few times, since
        // a request landing while the server hands off the previous connection is the risk.
        for (var i = 0; i < 5; i++)
        {
            Assert.True(await IpcClient.IsServerAliveAsync(Bounded));
            Assert.Equal(new CliEvent[] { new CliAckEvent("pong"), new CliDoneEvent() }, await SendAsync(new CliPingRequest()));
        }
    }

    [Fact]
    public async Task StartRegistersTheFolderAndExecRunsANewCommandBothStreamingEveryLine()
    {
        // Ending with exit 3 gives an exit code that can't be mistaken for a default 0.
        var events = await SendAsync(Start("seq 1 500; exit 3"));

        var started = Assert.IsType<CliSessionStartedEvent>(events[0]);
        // The folder wasn't registered before this start, so the server registers it and says so.
        Assert.True(started.WasAutoRegistered);
        Assert.Equal("demo", started.ProjectName);
        AssertStreamedEveryLine(events, exitCode: 3);

        // Exec runs a new command in the same project; the next line shows it is also stored as
        // the project's launch command.
        AssertStreamedEveryLine(await SendAsync(new CliExecRequest("demo", "seq 1 500")), exitCode: 0);
        Assert.Equal("seq 1 500", (await ListedAsync()).LaunchCommand);
    }

    [Fact]
    public async Task RunningProjectIsListedSampledAttachedToStoppedAndKeptInHistory()
    {
        // The first stream is kept open through an enumerator, so the session keeps running while
        // the later requests are sent.
        await using var first = IpcClient.StreamAsync(Start("echo up; while true; do echo tick; sleep 0.2; done"), ct: Bounded).GetAsyncEnumerator();
        // Reading the started event first ensures the session exists before the list and status
        // requests.
        Assert.True(await first.MoveNextAsync());
        var started = Assert.IsType<CliSessionStartedEvent>(first.Current);

        var listed = await ListedAsync();
        Assert.True(listed.IsRunning);
        Assert.Equal(started.SessionId, listed.SessionId);

        // Polls until a status reports a sample for the current session, which depends on the 200
        // ms sample interval set in the constructor.
        var status = await UntilAsync(async () => (await SendAsync(new CliStatusRequest("demo"))).OfType<CliStatusEvent>()
            .SingleOrDefault(s => s.CurrentSession?.LatestSample is not null));
        Assert.Equal(started.SessionId, status.CurrentSession!.SessionId);

        // A second start in the folder tails the running session instead of launching another.
        await using (var attach = IpcClient.StreamAsync(Start("echo other"), ct: Bounded).GetAsyncEnumerator())
        {
            // A second start in a folder that is already running answers with the running
            // session's id, not a new session.
            Assert.True(await attach.MoveNextAsync());
            Assert.Equal(started.SessionId, Assert.IsType<CliAlreadyRunningEvent>(attach.Current).SessionId);
            // The command echoes "up" once and then "tick" every 0.2 s; the first tailed line is
            // expected to be "tick", so the earlier output is not replayed.
            Assert.True(await attach.MoveNextAsync());
            Assert.Equal("tick", Assert.IsType<CliLogEvent>(attach.Current).Line);
        }
        // The list still points at the first session, so no second launch happened.
        Assert.Equal(started.SessionId, (await ListedAsync()).SessionId);

        Assert.Equal(new CliAckEvent("Stopped 'demo'."), (await SendAsync(new CliStopRequest("demo")))[0]);
        // Skips the remaining log lines; the first event that isn't a log line must be the exit.
        while (await first.MoveNextAsync() && first.Current is CliLogEvent) { }
        Assert.IsType<CliSessionExitedEvent>(first.Current);

        var stored = Assert.Single(await FinishedHistoryAsync(sessions: 1));
        Assert.Equal(started.SessionId, stored.SessionId);
        // Because the session ended through the stop request, it is stored with the outcome
        // "stopped".
        Assert.Equal("stopped", stored.Outcome);
        // The aggregates come from the samples taken while the session ran, so both values are
        // above zero.
        Assert.True(stored.Aggregates!.SampleCount > 0);
        Assert.True(stored.Aggregates.PeakMemoryBytes > 0);
    }

    [Fact]
    public async Task StartInTheProjectFolderExitsWithOneWhenTheDesktopGoesAwayMidRun()
    {
        // Main takes the project from the current directory. That directory is process-wide, so it
        // is restored in the finally block even if the poll fails.
        var cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(_project);
        Task<int> cli;
        try
        {
            // Main is not awaited here; it keeps streaming while the poll waits for the project to
            // show as running.
            cli = Dallazo.Cli.Program.Main(["start", "sleep 30"]);
            await UntilAsync(async () => (await SendAsync(new CliListRequest())).OfType<CliProjectListEvent>()
                .SingleOrDefault(l => l.Projects.Any(p => p.IsRunning)));
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }

        // Only the server is disposed, which ends the CLI's connection partway through the run;
        // the provider is disposed later in DisposeAsync.
        await _provider.GetRequiredService<IpcServer>().DisposeAsync();

        Assert.Equal(1, await cli.WaitAsync(Patience));
    }

    [Fact]
    public async Task DiffComparesTwoSessionsAndVerifyJudgesTheLatestAgainstItsLimits()
    {
        // Two runs of different lengths (0.3 s, then 0.8 s) are made, and each one is awaited
        // until it is stored, so history[0] is the newer and longer one.
        await SendAsync(Start("sleep 0.3"));
        await FinishedHistoryAsync(sessions: 1);
        await SendAsync(Start("sleep 0.8"));
        var history = await FinishedHistoryAsync(sessions: 2);

        // The older session is passed by the first 8 characters of its id, so diff must accept a
        // prefix. Its duration then goes "up" from 0.3 s to 0.8 s.
        var diff = (await SendAsync(new CliDiffRequest(history[1].SessionId[..8], history[0].SessionId))).OfType<CliDiffMetricEvent>().ToList();
        Assert.Equal(15, diff.Count);
        Assert.Equal("duration_ms", diff[0].Metric);
        Assert.Equal("up", diff[0].Direction);

        // Verify judges the newest session, which is history[0].
        var pass = (await SendAsync(new CliVerifyRequest("demo", null, true, false, false, null, null, 60_000))).OfType<CliVerifyEvent>().Single();
        Assert.Equal("pass", pass.Verdict);
        Assert.Equal(history[0].SessionId, pass.SessionId);

        // Only the last argument differs from the passing call, and that change alone turns the
        // verdict for the same session from pass to fail, with the second of the two checks
        // failing.
        var fail = (await SendAsync(new CliVerifyRequest("demo", null, true, false, false, null, null, 100))).OfType<CliVerifyEvent>().Single();
        Assert.Equal("fail", fail.Verdict);
        Assert.Equal(["pass", "fail"], fail.Checks.Select(c => c.Status));
    }

    [Fact]
    public async Task DeleteRemovesTheProject()
    {
        // "true" exits at once; the start is only there to register the project.
        await SendAsync(Start("true"));

        Assert.Equal(new CliAckEvent("Deleted 'demo'."), (await SendAsync(new CliDeleteRequest("demo")))[0]);
        // After the delete, the list is empty rather than holding a stopped entry.
        Assert.Empty((await SendAsync(new CliListRequest())).OfType<CliProjectListEvent>().Single().Projects);
    }

    [Fact]
    public async Task ShellStartsInTheProjectFolderAndReturnsTheShellsExitCode()
    {
        await SendAsync(Start("true"));
        using var cts = new CancellationTokenSource(Patience);
        // The shell exchange sends input over the same connection after the request, so the test
        // uses a raw pipe instead of IpcClient.
        await using var pipe = new NamedPipeClientStream(".", CliProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(cts.Token);
        using var reader = new StreamReader(pipe);
        // One JSON object per line, with the protocol's serializer options, which matches the
        // ReadLineAsync framing used on the reading side.
        async Task SendLineAsync(CliRequest r) =>
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r, CliProtocol.JsonOptions) + "\n"), cts.Token);

        // If the pipe closes, ReadLineAsync returns null, and Deserialize throws on null, which
        // fails the test.
        async Task<CliEvent?> ReadAsync() =>
            JsonSerializer.Deserialize<CliEvent>((await reader.ReadLineAsync(cts.Token))!, CliProtocol.JsonOptions);

        await SendLineAsync(new CliShellRequest("demo", 80, 24));
        Assert.IsType<CliShellStartedEvent>(await ReadAsync());
        // pwd prints the folder the shell started in, and exit 7 gives an exit code that differs
        // from a default 0.
        await SendLineAsync(new CliShellInputMessage(Encoding.UTF8.GetBytes("pwd; exit 7\n")));
        var output = new StringBuilder();
        CliEvent? ev;
        while ((ev = await ReadAsync()) is not CliSessionExitedEvent)
        {
            if (ev is CliShellOutputEvent o) output.Append(Encoding.UTF8.GetString(o.Data));
            // Any error event ends the test at once instead of waiting for an exit that may never
            // come.
            Assert.IsNotType<CliErrorEvent>(ev);
        }

        Assert.Equal(7, ((CliSessionExitedEvent)ev).ExitCode);
        // The line that pwd wrote is expected to end in "\r\n".
        Assert.Contains(_project + "\r\n", output.ToString());
    }

    /// <summary>
    /// A no-op window activator, so the server can be built without a desktop.
    /// </summary>
    private sealed class NoWindow : IMainWindowActivator
    {
        public void ActivateMainWindow() { }
    }

    /// <summary>
    /// An overlay that is always inactive and ignores every call.
    /// </summary>
    private sealed class NoOverlay : IGlobalOverlayControl
    {
        public bool IsActive => false;
        public void Show() { }
        public void Hide() { }
        public void Toggle() { }
    }
}
