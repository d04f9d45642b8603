/*
 * Builds a launch segmenter through the factory with the default port allocator, an HTTP probe
 * that never confirms, and a licence stub, then feeds one sample per second from a fixed start.
 * One test has CPU settle and expects the launch to end by CPU stability with a 95 percent peak.
 * Another makes a web server's port start listening and expects readiness from the port bind. On
 * the free tier the launch phase is over at once and no result is produced.
 */
using System.Net;
using System.Net.Sockets;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.WebServers;
using Dallazo.Pro.Detection;

namespace Dallazo.Tests.Pro;

public sealed class LaunchSegmenterTests
{
    private static readonly DateTimeOffset Start = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly LaunchRequest Request =
        new("node", ["server.js"], null, null, null, false, true, LaunchSource.Gui);

    /// <summary>Answers Pro (or Free) for this test only; no licence implementation exists here.</summary>
    private sealed class TestLicense(bool isPro) : ILicenseService
    {
        /// <summary>
        /// Returns the value captured from the primary constructor.
        /// </summary>
        public bool IsPro => isPro;
        /// <summary>
        /// The accessors ignore handlers, so the plan never changes during a test.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
    }

    /// <summary>A bare TCP listener speaks no HTTP, so the probe never confirms.</summary>
    private sealed class NoHttp : ILaunchHttpProbe
    {
        public Task<bool> IsRespondingAsync(int port, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }

    /// <summary>
    /// Without a port no web-server profile is passed, which leaves only the CPU signal.
    /// </summary>
    private static ILaunchSegmenter Create(bool isPro, int? port = null) =>
        new LaunchSegmenterFactory(new DefaultPortAllocator(), new NoHttp(), new TestLicense(isPro))
            .CreateForSession(Guid.NewGuid(), Request, port is null ? null : new WebServerProfile(WebServerKind.PhpBuiltIn, port), Start);

    // Memory keeps growing, so only CPU can settle the launch.
    private static ResourceSnapshot Sample(int second, double cpu) =>
        new(Start.AddSeconds(second), cpu, (100 + second * 50) * 1024L * 1024, 0, 0, 0, 0, 0, 1, 10, 0, 0, cpu / 100);

    [Fact]
    public void LaunchEndsWhenCpuSettles()
    {
        var segmenter = Create(isPro: true);
        var second = 1;
        // CPU swings between 60 and 95 percent, so the launch has not settled and 95 is the peak.
        foreach (var cpu in new double[] { 90, 60, 95, 70, 85, 65 })
            segmenter.Observe(Sample(second++, cpu));
        Assert.False(segmenter.LaunchPhaseEnded);

        while (!segmenter.LaunchPhaseEnded && second < 30)
            segmenter.Observe(Sample(second++, 4 + second % 2));

        var result = segmenter.Result!;
        Assert.Equal(LaunchDetectionMethod.CpuStable, result.Method);
        // For a CPU-settled launch, the launch duration equals the settle time.
        Assert.Equal(result.SettleAtMs, result.LaunchDurationMs);
        Assert.Equal(95, result.PeakCpuPercent);
        Assert.True(result.LaunchDurationMs < 30_000);
    }

    [Fact]
    public void LaunchIsReadyWhenThePortStartsListening()
    {
        // Binding port 0 and stopping at once finds a free port that stays unbound until the
        // listener below starts.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var segmenter = Create(isPro: true, port);
        var second = 1;
        // Busy and not listening yet: the port check on the 4th sample finds it free.
        for (; second <= 5; second++) segmenter.Observe(Sample(second, 80 + second));

        using var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // From second 6 the port is listening while CPU stays at 80 to 84 percent through second
        // 20.
        for (; second <= 20; second++) segmenter.Observe(Sample(second, 80 + second % 5));
        // CPU then drops to 5 percent until the phase ends, at the latest by second 40.
        for (; !segmenter.LaunchPhaseEnded && second < 40; second++) segmenter.Observe(Sample(second, 5));
        listener.Stop();

        var result = segmenter.Result!;
        Assert.Equal(LaunchDetectionMethod.PortBind, result.Method);
        // The first port check after the listener started was the 8th sample, 8 s in.
        Assert.Equal(8000, result.ReadyAtMs);
        Assert.Equal(8000, result.LaunchDurationMs);
        // CPU stays high through second 20, so settling can only come later than 20 s, well after
        // the 8 s readiness.
        Assert.True(result.SettleAtMs > 20_000);
    }

    [Fact]
    public void FreeTierGetsNoSegmentation()
    {
        var segmenter = Create(isPro: false);
        // One sample is enough: on the free tier the phase is expected to end at once, with no
        // result.
        segmenter.Observe(Sample(1, 90));

        Assert.True(segmenter.LaunchPhaseEnded);
        Assert.Null(segmenter.Result);
    }
}
