using Dallazo.Core.Cli;

namespace Dallazo.Tests.Cli;

/// <summary>
/// The <c>dallazo</c> entry point as a user runs it, with no desktop on a private pipe name.
/// </summary>
[Collection(CliPipeCollection.Name)]
public sealed class CliArgumentTests
{
    public CliArgumentTests() => CliProtocol.PipeName = CliPipeCollection.PrivatePipeName();

    [Theory]
    [InlineData("frobnicate")]
    [InlineData("ping", "--bogus")]
    [InlineData("start", "--attach", "--no-attach")]
    [InlineData("start", "npm run dev", "--cmd", "node .")]
    [InlineData("start", "npm", "run")]
    [InlineData("stop")]
    [InlineData("status", "a", "b")]
    [InlineData("history", "proj", "--limit", "0")]
    [InlineData("diff", "only-one")]
    [InlineData("verify", "proj")]
    [InlineData("verify", "proj", "--max-memory", "lots")]
    [InlineData("verify", "proj", "--check", "speed")]
    [InlineData("exec", "proj")]
    [InlineData("shell")]
    [InlineData("overlay", "sideways")]
    public async Task UsageErrorsExitWithTwoBeforeReachingTheDesktop(params string[] args)
    {
        Assert.Equal(2, await Dallazo.Cli.Program.Main(args));
    }

    [Fact]
    public async Task PingWithNoDesktopExitsWithOne()
    {
        Assert.Equal(1, await Dallazo.Cli.Program.Main(["ping"]));
    }
}

public static class CliPipeCollection
{
    /// <summary>
    /// Tests that set <see cref="CliProtocol.PipeName"/> run one at a time, in the desktop tests'
    /// collection, since the desktop's start test does both.
    /// </summary>
    public const string Name = Desktop.DesktopCollection.Name;

    public static string PrivatePipeName() => "dallazo-test-" + Guid.NewGuid().ToString("N")[..12];
}
