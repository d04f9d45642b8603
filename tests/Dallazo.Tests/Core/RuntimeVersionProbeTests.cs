/*
 * Checks RuntimeVersionProbe with a location source that names only dotnet and lists no well-known
 * folders, so discovery has to search PATH. Every dotnet found must report a three-part numeric
 * version. An executable that exits with failure, such as /bin/false, gives null rather than a
 * runtime.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Inspection;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Core;

public sealed class RuntimeVersionProbeTests
{
    /// <summary>Names dotnet and lists no well-known folder, so discovery goes through PATH.</summary>
    private sealed class PathOnlySource : IRuntimeLocationSource
    {
        public StringComparer PathComparer => StringComparer.Ordinal;
        public IReadOnlyList<string> ExecutableNames(RuntimeKind kind) => kind == RuntimeKind.DotNet ? ["dotnet"] : [];
        public IEnumerable<RuntimeCandidate> WellKnownCandidates(RuntimeKind kind) => [];
    }

    private readonly RuntimeVersionProbe _probe = new(new PathOnlySource(), NullLogger<RuntimeVersionProbe>.Instance);

    [Fact]
    public async Task DotnetOnPathIsFoundWithItsVersion()
    {
        var installs = await _probe.DiscoverAsync(RuntimeKind.DotNet);

        Assert.NotEmpty(installs);
        // The version must be exactly major.minor.patch, with no suffix.
        Assert.All(installs, i => Assert.Matches(@"^\d+\.\d+\.\d+$", i.Version));
    }

    [Fact]
    public async Task ExecutableThatFailsIsNotARuntime()
    {
        Assert.Null(await _probe.ProbeExecutableAsync(RuntimeKind.Python, "/bin/false"));
    }
}
