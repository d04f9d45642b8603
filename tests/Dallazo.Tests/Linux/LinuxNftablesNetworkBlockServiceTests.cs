using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Networking;
using Dallazo.Core.Linux.Processes;
using Dallazo.Core.Linux.Throttling;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Linux;

public sealed class LinuxNftablesNetworkBlockServiceTests
{
    [Fact]
    public async Task SessionWithoutACgroupIsSoftBlockedAndUnblockAllowsItAgain()
    {
        var throttler = new LinuxCgroupsThrottler(NullLogger<LinuxCgroupsThrottler>.Instance);
        var blocker = new LinuxNftablesNetworkBlockService(NullLogger<LinuxNftablesNetworkBlockService>.Instance, throttler);
        var changes = new List<NetworkBlockState>();
        blocker.StateChanged += (_, e) => changes.Add(e.State);
        await using var session = await new LinuxProcessLauncher(NullLogger<LinuxProcessLauncher>.Instance, throttler)
            .LaunchAsync(new LaunchRequest("sleep", ["5"], null, null, null, false, true, LaunchSource.Gui));

        var state = await blocker.BlockAsync(session);
        Assert.Equal(NetworkBlockState.SoftBlocked, state);
        Assert.Equal(NetworkBlockState.SoftBlocked, blocker.GetState(session.Id));

        await blocker.UnblockAsync(session.Id);
        Assert.Equal(NetworkBlockState.Allowed, blocker.GetState(session.Id));
        Assert.Equal([NetworkBlockState.SoftBlocked, NetworkBlockState.Allowed], changes);
    }
}
