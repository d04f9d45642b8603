/*
 * Resolves shells through the Mac resolver. The first test runs the default shell with its default
 * arguments, its command flag and an arithmetic echo, and expects "dallazo-42". $((40 + 2)) only
 * becomes 42 when a POSIX shell evaluates it, so the output proves the command ran through the
 * shell. The second test shows that the Git Bash override is used while its file exists, and that
 * the resolver falls back to an existing file named bash once it is deleted.
 */
using System.Diagnostics;
using Dallazo.Core.Mac.Shells;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Mac;

public sealed class MacShellResolverTests
{
    private readonly MacShellResolver _resolver = new(NullLogger<MacShellResolver>.Instance);

    [Fact]
    public async Task DefaultShellRunsACommandThroughItsFlags()
    {
        var shell = _resolver.ResolveDefault();

        var psi = new ProcessStartInfo(shell.Executable) { RedirectStandardOutput = true, UseShellExecute = false };
        // The shell's default arguments go before the command flag, and the command text goes
        // last.
        foreach (var a in shell.DefaultArguments) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(shell.CommandFlag);
        psi.ArgumentList.Add("echo dallazo-$((40 + 2))");
        using var process = Process.Start(psi)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(ShellKind.Default, shell.Kind);
        Assert.Equal("dallazo-42", output.Trim());
    }

    [Fact]
    public void GitBashOverrideWinsOnlyWhileItExists()
    {
        var fake = Path.Combine(Path.GetTempPath(), $"dz-bash-{Guid.NewGuid():N}");
        // An empty file is enough, since only its existence decides whether the override is used.
        File.WriteAllText(fake, string.Empty);
        try
        {
            _resolver.GitBashOverride = fake;
            Assert.Equal(fake, _resolver.Resolve(ShellKind.GitBash).Executable);

            File.Delete(fake);
            var bash = _resolver.Resolve(ShellKind.GitBash);
            Assert.NotEqual(fake, bash.Executable);
            Assert.True(File.Exists(bash.Executable));
            Assert.Equal("bash", Path.GetFileName(bash.Executable));
        }
        finally
        {
            // File.Delete does not throw when the file is already gone, so this cleanup is
            // harmless after the delete above.
            File.Delete(fake);
        }
    }
}
