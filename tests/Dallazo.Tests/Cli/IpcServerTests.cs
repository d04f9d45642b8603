using Dallazo.Core.Cli;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Cli;

[Collection(CliPipeCollection.Name)]
public sealed class IpcServerTests
{
    public IpcServerTests() => CliProtocol.PipeName = CliPipeCollection.PrivatePipeName();

    [Fact]
    public async Task PingAfterALivenessProbeIsAnsweredAndEndsWithDone()
    {
        await using var server = new IpcServer(new PingBridge(), NullLogger<IpcServer>.Instance);
        server.Start();
        // Start opens its first listener in the background, as DesktopBoot's polling expects.
        for (var wait = 0; wait < 50 && !await IpcClient.IsServerAliveAsync(); wait++)
            await Task.Delay(100);

        // As every CLI verb does: probe, then send the request straight away; a few times, since
        // a request landing while the server hands off the previous connection is the risk.
        for (var i = 0; i < 5; i++)
        {
            Assert.True(await IpcClient.IsServerAliveAsync());
            var events = new List<CliEvent>();
            await foreach (var ev in IpcClient.StreamAsync(new CliPingRequest()))
                events.Add(ev);

            Assert.Collection(events,
                e => Assert.Equal(new CliAckEvent("pong"), e),
                e => Assert.IsType<CliDoneEvent>(e));
        }
    }

    /// <summary>Answers ping the way the desktop's bridge does.</summary>
    private sealed class PingBridge : ICliBridge
    {
        public Task HandleAsync(CliRequest request, CliResponseWriter writer, CancellationToken ct) =>
            request is CliPingRequest
                ? writer.WriteAsync(new CliAckEvent("pong"), ct)
                : writer.WriteAsync(new CliErrorEvent($"unexpected {request.GetType().Name}"), ct);
    }
}
