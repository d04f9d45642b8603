/*
 * The factory starts a shell with arguments, a size given in short columns and rows, and an
 * optional working directory. The session streams its output, takes input bytes, resizes, awaits
 * an int exit code and is disposed asynchronously.
 */
namespace Dallazo.Core.Abstractions;

public interface ITerminalSession : IAsyncDisposable
{
    Stream Output { get; }

    int RootPid { get; }

    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    ValueTask ResizeAsync(short columns, short rows, CancellationToken cancellationToken = default);

    Task<int> WaitForExitAsync(CancellationToken cancellationToken = default);
}

public interface ITerminalSessionFactory
{
    Task<ITerminalSession> CreateAsync(
        string shellExecutable,
        IReadOnlyList<string> shellArguments,
        short columns,
        short rows,
        string? workingDirectory = null,
        CancellationToken cancellationToken = default);
}
