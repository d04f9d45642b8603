/*
 * The first test runs the runtime version probe with the Mac location source and expects this
 * machine to have a python3 executable reporting a 3.x version. The second test points JAVA_HOME
 * at a fresh path and expects the first Java candidate to be its bin/java, labelled JAVA_HOME. It
 * restores the previous value afterwards.
 */
using Dallazo.Core.Inspection;
using Dallazo.Core.Mac.Inspection;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Mac;

public sealed class MacRuntimeLocationSourceTests
{
    [Fact]
    public async Task ProbeFindsThisMachinesPythonThroughTheMacSource()
    {
        var probe = new RuntimeVersionProbe(new MacRuntimeLocationSource(), NullLogger<RuntimeVersionProbe>.Instance);

        var installs = await probe.DiscoverAsync(RuntimeKind.Python);

        // Matches on the executable's file name and an ordinal "3." prefix of the version.
        Assert.Contains(installs, i => Path.GetFileName(i.ExecutablePath) == "python3" && i.Version.StartsWith("3.", StringComparison.Ordinal));
    }

    [Fact]
    public void JavaHomeLeadsTheJavaCandidates()
    {
        var previous = Environment.GetEnvironmentVariable("JAVA_HOME");
        // The directory is never created, so the first candidate comes from the variable alone,
        // without the path having to exist.
        var home = Path.Combine(Path.GetTempPath(), $"dz-jdk-{Guid.NewGuid():N}");
        Environment.SetEnvironmentVariable("JAVA_HOME", home);
        try
        {
            var candidates = new MacRuntimeLocationSource().WellKnownCandidates(RuntimeKind.Java).ToList();

            Assert.Equal(new RuntimeCandidate(Path.Combine(home, "bin", "java"), "JAVA_HOME"), candidates[0]);
        }
        finally
        {
            // Restores the earlier value; a null previous value removes the variable again.
            Environment.SetEnvironmentVariable("JAVA_HOME", previous);
        }
    }
}
