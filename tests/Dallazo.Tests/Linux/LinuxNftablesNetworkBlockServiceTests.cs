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
        // The launcher's own throttler holds whatever cgroup the session gets, so the blocker's never
        // knows one and no rule is set, whether or not this machine has nft and a writable cgroup v2.
        await using var session = await new LinuxProcessLauncher(NullLogger<LinuxProcessLauncher>.Instance, new LinuxCgroupsThrottler(NullLogger<LinuxCgroupsThrottler>.Instance))
            .LaunchAsync(new LaunchRequest("sleep", ["5"], null, null, null, false, true, LaunchSource.Gui));

        var state = await blocker.BlockAsync(session);
        Assert.Equal(NetworkBlockState.SoftBlocked, state);
        Assert.Equal(NetworkBlockState.SoftBlocked, blocker.GetState(session.Id));

        await blocker.UnblockAsync(session.Id);
        Assert.Equal(NetworkBlockState.Allowed, blocker.GetState(session.Id));
        Assert.Equal([NetworkBlockState.SoftBlocked, NetworkBlockState.Allowed], changes);
    }
}
