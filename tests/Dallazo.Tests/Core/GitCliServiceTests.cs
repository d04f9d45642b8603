/*
 * Builds a real git origin and clone in a temp folder, adds one commit to the clone only, and
 * checks that GitCliService reports origin/main as upstream, one commit ahead, none behind and a
 * clean tree.
 */
using System.Diagnostics;
using Dallazo.Core.Git;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Core;

public sealed class GitCliServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-git-").FullName;
    private readonly GitCliService _git = new(NullLogger<GitCliService>.Instance);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task CloneAheadOfItsOriginCountsCommitsAhead()
    {
        var origin = Path.Combine(_dir, "origin");
        Directory.CreateDirectory(origin);
        Git(origin, "init", "-q", "-b", "main");
        Git(origin, "commit", "-q", "--allow-empty", "-m", "base");
        Git(_dir, "clone", "-q", origin, "clone");
        var clone = Path.Combine(_dir, "clone");
        // The origin and the clone share the base commit; this local commit makes the clone
        // exactly 1 ahead and 0 behind.
        Git(clone, "commit", "-q", "--allow-empty", "-m", "local");

        var status = await _git.GetStatusAsync(clone);

        Assert.NotNull(status);
        Assert.Equal("origin/main", status.UpstreamRef);
        Assert.Equal(1, status.CommitsAhead);
        Assert.Equal(0, status.CommitsBehind);
        Assert.False(status.IsDirty);
    }

    private static void Git(string directory, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git") { WorkingDirectory = directory };
        // The -c name and email let commits succeed on machines with no git identity configured.
        foreach (var a in new[] { "-c", "user.name=Test", "-c", "user.email=test@example.com" }.Concat(arguments))
            startInfo.ArgumentList.Add(a);
        using var process = Process.Start(startInfo)!;
        process.WaitForExit();
        // Any failing git step stops the test here, before the service is called.
        Assert.Equal(0, process.ExitCode);
    }
}
