using Dallazo.Core.Linux.WebServers;
using Dallazo.Core.Models;
using Dallazo.Core.SystemInfo;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Linux;

public sealed class LinuxToolchainProbeTests
{
    [Fact]
    public async Task FindsGitOnPathWithItsVersion()
    {
        var probe = new LinuxToolchainProbe(NullLogger<LinuxToolchainProbe>.Instance, new SystemClock());
        ToolchainSnapshot? raised = null;
        probe.Updated += (_, s) => raised = s;

        var snapshot = await probe.EnsureProbedAsync();

        var git = Assert.Single(snapshot.Tools, t => t.Kind == ToolKind.Git);
        Assert.Matches(@"^\d+\.\d+", git.Version);
        Assert.True(probe.HasEverProbed);
        Assert.Same(snapshot, raised);
    }
}
