/*
 * Runs /bin/sh in a pseudo-terminal, working in a fresh temporary directory, with a script that
 * sleeps, prints the directory, echoes a marker and exits with code 3. The test resizes the
 * terminal, reads its output until the stream ends and checks the text and the exit code. Dispose
 * removes the directory afterwards.
 */
using System.Text;
using Dallazo.Core.Linux.Terminal;

namespace Dallazo.Tests.Linux;

public sealed class PtyTerminalTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-pty-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ShellRunsInTheWorkingDirectoryAndItsOutputAndExitCodeComeBack()
    {
        await using var session = await new PtyTerminalSessionFactory().CreateAsync(
            "/bin/sh", ["-c", "sleep 0.2; pwd; echo hello-pty; exit 3"], 80, 24, workingDirectory: _dir);

        await session.ResizeAsync(120, 40);
        // ReadAll blocks, so it runs on the thread pool, and a 10 s timeout makes a hang fail the
        // test instead of stalling it.
        var output = await Task.Run(() => ReadAll(session.Output)).WaitAsync(TimeSpan.FromSeconds(10));
        var exitCode = await session.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains("hello-pty", output);
        // pwd prints the working directory, so finding it in the output shows the shell started in
        // _dir.
        Assert.Contains(_dir, output);
        // Exit code 3 comes from the script's own exit 3.
        Assert.Equal(3, exitCode);
    }

    /// <summary>Reads the PTY master until the slave side closes (EIO once the child has exited).</summary>
    private static string ReadAll(Stream stream)
    {
        var text = new StringBuilder();
        var buffer = new byte[4096];
        try
        {
            int n;
            while ((n = stream.Read(buffer)) > 0) text.Append(Encoding.UTF8.GetString(buffer, 0, n));
        }
        catch (IOException)
        {
        }
        return text.ToString();
    }
}
