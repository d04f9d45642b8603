/*
 * Checks that PrependToPath puts the given folders before the existing PATH, in list order, joined
 * with the platform's separator.
 */
using Dallazo.Core.Processes;

namespace Dallazo.Tests.Core;

public sealed class LaunchEnvironmentTests
{
    [Fact]
    public void PrependedFoldersComeBeforeThePathInListOrder()
    {
        var env = new Dictionary<string, string?> { ["PATH"] = "/usr/bin" };

        LaunchEnvironment.PrependToPath(env, ["/opt/php/bin", "/opt/node/bin"]);

        Assert.Equal(string.Join(Path.PathSeparator, "/opt/php/bin", "/opt/node/bin", "/usr/bin"), env["PATH"]);
    }
}
