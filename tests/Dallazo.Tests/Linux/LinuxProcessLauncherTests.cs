/*
 * Integration tests that launch real bash and sleep processes through LinuxProcessLauncher and
 * read them with LinuxResourceSampler, which share one static cgroups throttler. Each test
 * instance gets a fresh temp folder as its working directory, deleted in Dispose. The sample each
 * test asserts on is always taken 800 ms after an earlier sample of the same session.
 */
using Dallazo.Core.Linux.Gpu;
using Dallazo.Core.Linux.Networking;
using Dallazo.Core.Linux.Performance;
using Dallazo.Core.Linux.Processes;
using Dallazo.Core.Linux.Throttling;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Linux;

public sealed class LinuxProcessLauncherTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-run-").FullName;
    /// <summary>
    /// Static, so every test instance and both the launcher and the sampler use the same throttler.
    /// </summary>
    private static readonly LinuxCgroupsThrottler Throttler = new(NullLogger<LinuxCgroupsThrottler>.Instance);
    private readonly LinuxProcessLauncher _launcher = new(NullLogger<LinuxProcessLauncher>.Instance, Throttler);
    private readonly LinuxResourceSampler _sampler = new(NullLogger<LinuxResourceSampler>.Instance, Throttler,
        new LinuxNetworkInspector(), new LinuxProcessNetworkMeter(), new LinuxProcessGpuMeter(), new SessionGpuRegistry());

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ScriptIsSampledWhileItRunsAndItsLogsAndExitCodeComeBack()
    {
        var script = Path.Combine(_dir, "work.sh");
        // Busy-loops for about two seconds on bash's SECONDS, so the process is still running and
        // using CPU when sampled. It writes "started" to stdout and "finished" to stderr, then
        // exits with 7.
        File.WriteAllText(script, "echo started\nSECONDS=0\nwhile (( SECONDS < 2 )); do :; done\necho finished >&2\nexit 7\n");
        await using var session = await _launcher.LaunchAsync(new LaunchRequest(
            "/bin/bash", [script], _dir, null, null, AppContainerRequired: false, AllowInternet: true, LaunchSource.Gui));
        var logs = new List<LogEntry>();
        // Drains logs on a separate task. The loop ends when the log stream completes, which the
        // wait on reading relies on.
        var reading = Task.Run(async () => { await foreach (var e in session.ReadLogsAsync()) logs.Add(e); });

        await _sampler.SampleAsync(session);
        await Task.Delay(800);
        var sample = await _sampler.SampleAsync(session);
        await session.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await reading.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(sample.Aggregate.CpuPercent > 0);
        Assert.True(sample.Aggregate.CpuCoresUsed > 0);
        Assert.True(sample.Aggregate.WorkingSetBytes > 0);
        Assert.Contains(sample.Processes, p => p.Pid == session.RootPid);
        Assert.Equal(7, session.ExitCode);
        // Reuses the first entry's timestamp, so this matches when "started" is the first entry
        // read.
        Assert.Contains(new LogEntry(logs[0].Timestamp, LogStream.StdOut, "started"), logs);
        Assert.Contains(logs, e => e.Stream == LogStream.StdErr && e.Text == "finished");
    }

    [Fact]
    public async Task TwoBusySessionsSampledByTheOneSamplerBothReadCpu()
    {
        // The same request is launched twice, and each session spins for about three seconds.
        var busy = new LaunchRequest("/bin/bash", ["-c", "SECONDS=0; while (( SECONDS < 3 )); do :; done"], _dir, null, null,
            AppContainerRequired: false, AllowInternet: true, LaunchSource.Gui);
        await using var a = await _launcher.LaunchAsync(busy);
        await using var b = await _launcher.LaunchAsync(busy);

        // One sampler takes a first reading of each session. Both sessions must then show CPU
        // after the delay.
        await _sampler.SampleAsync(a);
        await _sampler.SampleAsync(b);
        await Task.Delay(800);

        Assert.True((await _sampler.SampleAsync(a)).Aggregate.CpuPercent > 0);
        Assert.True((await _sampler.SampleAsync(b)).Aggregate.CpuPercent > 0);
    }

    [Fact]
    public async Task DisposingARunningSessionEndsItsExitWaiters()
    {
        // Not wrapped in await using, since disposing the session is what the test exercises.
        var session = await _launcher.LaunchAsync(new LaunchRequest("/bin/sleep", ["30"], _dir, null, null,
            AppContainerRequired: false, AllowInternet: true, LaunchSource.Gui));
        var waiting = session.WaitForExitAsync();

        await session.DisposeAsync();

        // The waiter must finish within 5 s of disposal, long before sleep's 30 s would end.
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
