/*
 * Tests the Docker client, the container launcher, the sampler and the launch dispatcher against
 * the engine app that DockerStandIn starts on a temp socket, with two containers: a running
 * "shop-web-1" and a stopped "shop-db-1". Each test starts its own engine and disposes it at the
 * end. The last two tests use no engine: one gives the client a socket path that does not exist,
 * and the other changes the Docker host environment variable and puts it back in finally.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Containers;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Containers;

public sealed class ContainerTests
{
    /// <summary>
    /// Only the container selection varies between requests; with none, the dispatcher sends the
    /// request to the host launcher.
    /// </summary>
    private static LaunchRequest Request(ContainerSelection? container = null)
        => new("app", [], null, null, null, false, true, LaunchSource.Gui, container);

    private static ContainerProcessLauncher Launcher(IDockerClient docker)
        => new(docker, NullLogger<ContainerProcessLauncher>.Instance);

    [Fact]
    public async Task ClientListsAndInspectsContainers()
    {
        await using var docker = await DockerStandIn.StartAsync();

        // Without allContainers only running containers are listed, so the stopped database
        // container is absent here and present in the next call.
        var running = await docker.Client.ListContainersAsync();
        var all = await docker.Client.ListContainersAsync(allContainers: true);
        var web = await docker.Client.InspectContainerAsync("shop-web-1");

        Assert.Equal([DockerStandIn.WebId], running.Select(c => c.Id));
        Assert.Equal("web", running[0].Labels!["com.docker.compose.service"]);
        Assert.Equal(2, all.Count);
        Assert.Equal(DockerStandIn.WebId, web!.Id);
        Assert.Equal((true, 4242), (web.State!.Running, web.State.Pid));
        // An unknown name gives null rather than an exception.
        Assert.Null(await docker.Client.InspectContainerAsync("missing"));
    }

    [Fact]
    public async Task SamplerTurnsContainerStatsIntoSnapshot()
    {
        await using var docker = await DockerStandIn.StartAsync();
        await using var session = await Launcher(docker.Client).LaunchAsync(Request(new ContainerSelection("shop-web-1")));
        var sampler = new ContainerResourceSampler(docker.Client, NullLogger<ContainerResourceSampler>.Instance);

        // The first result is discarded; the second is taken 300 ms later and is the one checked,
        // with ranges for the rate values.
        await sampler.SampleAsync(session);
        await Task.Delay(300);
        var snapshot = await sampler.SampleAsync(session);

        Assert.Equal(session.Id, snapshot.SessionId);
        Assert.InRange(snapshot.Aggregate.CpuPercent, 24, 26);
        // The container reports 25 % CPU, and cores used scales that by the machine: on 8
        // processors, 0.25 × 8 = 2.0 cores.
        Assert.InRange(snapshot.Aggregate.CpuCoresUsed, 0.24 * Environment.ProcessorCount, 0.26 * Environment.ProcessorCount);
        // The file gives memoryBytes 150,000,000 and inactiveFileBytes 50,000,000, so the working
        // set is 150,000,000 − 50,000,000 = 100,000,000.
        Assert.Equal(100_000_000, snapshot.Aggregate.WorkingSetBytes);
        Assert.InRange(snapshot.Aggregate.NetworkReceivedBytesPerSec, 900_000, 1_100_000);
        // The thread count equals the container's pids value, which is 9.
        Assert.Equal(9, snapshot.Aggregate.ThreadCount);
        // A container session has one process entry, carrying the pid that inspect reports.
        Assert.Equal(4242, Assert.Single(snapshot.Processes).Pid);
    }

    [Fact]
    public async Task DispatcherSendsContainerRequestsToContainerLauncherAndOthersToHost()
    {
        await using var docker = await DockerStandIn.StartAsync();
        var host = new RecordingLauncher();
        // The dispatcher is built with the host launcher first and the container launcher second.
        var dispatcher = new DispatchingProcessLauncher(host, Launcher(docker.Client));

        await using var attached = await dispatcher.LaunchAsync(Request(new ContainerSelection("shop-web-1")));
        // The container request never reached the host launcher.
        Assert.Null(host.Received);
        var plain = Request();
        await dispatcher.LaunchAsync(plain);

        Assert.Equal(DockerStandIn.WebId, Assert.IsType<ContainerProcessSession>(attached).ContainerId);
        Assert.Equal(4242, attached.RootPid);
        // The host launcher receives the very same request object, not a copy.
        Assert.Same(plain, host.Received);
    }

    [Fact]
    public async Task ContainerSessionFollowsLogsAndEndsWhenContainerStops()
    {
        await using var docker = await DockerStandIn.StartAsync();
        await using var session = await Launcher(docker.Client).LaunchAsync(Request(new ContainerSelection("shop-web-1")));

        var lines = new List<string>();
        // Each read is bounded to 5 seconds; the loop stops after the two lines the file lists.
        await foreach (var entry in session.ReadLogsAsync(new CancellationTokenSource(5000).Token))
        {
            lines.Add(entry.Text);
            if (lines.Count == 2) break;
        }

        Assert.True(await docker.Client.StopContainerAsync("shop-web-1"));
        await session.WaitForExitAsync(new CancellationTokenSource(5000).Token);

        Assert.Equal(["ready", "GET / 200"], lines);
        Assert.Equal(SessionState.Exited, session.State);
        // The exit code comes from the container file's exitCode, which is 137.
        Assert.Equal(137, session.ExitCode);
        Assert.False((await docker.Client.InspectContainerAsync(DockerStandIn.WebId))!.State!.Running);
    }

    [Fact]
    public async Task LaunchRefusesStoppedContainer()
    {
        await using var docker = await DockerStandIn.StartAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Launcher(docker.Client).LaunchAsync(Request(new ContainerSelection("shop-db-1"))));
        // The database container is set to running: false, so the launcher refuses it rather than
        // attaching.
        Assert.Contains("not running", ex.Message);
    }

    [Fact]
    public async Task UnreachableDockerReportsFailureWithoutThrowing()
    {
        // The only candidate is a socket path under a new GUID in the temp folder, so nothing
        // answers there.
        using var client = new DockerEngineClient(new NoEngine(), NullLogger<DockerEngineClient>.Instance);

        Assert.False(await client.IsAvailableAsync());
        Assert.False(await client.StartContainerAsync("web"));
        Assert.Null(await client.GetVersionAsync());
    }

    [Fact]
    public void DockerHostIsTriedFirst()
    {
        var previous = Environment.GetEnvironmentVariable(DockerSocketProbe.DockerHostVariable);
        // The variable is process-wide, so its previous value is saved and put back in finally.
        Environment.SetEnvironmentVariable(DockerSocketProbe.DockerHostVariable, "unix:///tmp/dz/docker.sock");
        try
        {
            var candidates = DockerSocketProbe.PrependDockerHostOverride(
            [
                new DockerEndpoint(DockerEndpointKind.UnixSocket, "/var/run/docker.sock"),
                new DockerEndpoint(DockerEndpointKind.UnixSocket, "/tmp/dz/docker.sock"),
            ]);

            // The override path also appears in the input list. The result still has two entries,
            // with the override first, so it is moved to the front rather than added twice.
            Assert.Equal(["/tmp/dz/docker.sock", "/var/run/docker.sock"], candidates.Select(c => c.Address));
        }
        finally
        {
            Environment.SetEnvironmentVariable(DockerSocketProbe.DockerHostVariable, previous);
        }
    }

    private sealed class RecordingLauncher : IProcessLauncher
    {
        public LaunchRequest? Received { get; private set; }

        public Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default)
        {
            Received = request;
            // Returns a null session; the dispatcher test only inspects what was received.
            return Task.FromResult<IProcessSession>(null!);
        }
    }

    private sealed class NoEngine : IDockerSocketProvider
    {
        public IReadOnlyList<DockerEndpoint> GetCandidates()
            => [new DockerEndpoint(DockerEndpointKind.UnixSocket, Path.Combine(Path.GetTempPath(), $"dz-none-{Guid.NewGuid():N}.sock"))];
    }
}
