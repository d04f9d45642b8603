using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Windows.Interop;
using Microsoft.Win32.SafeHandles;
using static Dallazo.Core.Windows.Interop.PseudoConsoleNative;

namespace Dallazo.Core.Windows.Terminal;

/// <summary>
/// Windows <see cref="ITerminalSession"/> over a pseudo console: the shell's output is read from
/// the pseudo console's output pipe and input is written to its input pipe.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ConPtyTerminalSession : ITerminalSession
{
    private readonly nint _process;
    private readonly int _pid;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly Task<int> _exit;
    // Guards the pseudo console handle, which the exit waiter closes while a resize may be using it.
    private readonly object _gate = new();
    private nint _pseudoConsole;
    private int _disposed;

    public ConPtyTerminalSession(nint pseudoConsole, nint process, int pid, SafeFileHandle input, SafeFileHandle output)
    {
        _pseudoConsole = pseudoConsole;
        _process = process;
        _pid = pid;
        // Unbuffered, so each write reaches the shell at once.
        _input = new FileStream(input, FileAccess.Write, bufferSize: 0, isAsync: false);
        _output = new FileStream(output, FileAccess.Read, bufferSize: 0, isAsync: false);
        _exit = Task.Factory.StartNew(WaitForExit, TaskCreationOptions.LongRunning);
    }

    public Stream Output => _output;

    public int RootPid => _pid;

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
        _input.WriteAsync(data, cancellationToken);

    public ValueTask ResizeAsync(short columns, short rows, CancellationToken cancellationToken = default)
    {
        // Uses the same 120x30 fallback as creation.
        lock (_gate)
        {
            if (_pseudoConsole != 0)
                ResizePseudoConsole(_pseudoConsole, new COORD { X = columns > 0 ? columns : (short)120, Y = rows > 0 ? rows : (short)30 });
        }
        return ValueTask.CompletedTask;
    }

    public Task<int> WaitForExitAsync(CancellationToken cancellationToken = default) => _exit.WaitAsync(cancellationToken);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (!_exit.IsCompleted) TerminateProcess(_process, 1);
        try { await _exit.ConfigureAwait(false); } catch { }
        try { _input.Dispose(); } catch { }
        try { _output.Dispose(); } catch { }
        Kernel32.CloseHandle(_process);
    }

    /// <summary>
    /// Waits for the shell, then closes the pseudo console: its output pipe ends only then, so
    /// the reader sees the end of the shell's output.
    /// </summary>
    private int WaitForExit()
    {
        WaitForSingleObject(_process, INFINITE);
        var code = GetExitCodeProcess(_process, out var exitCode) ? exitCode : -1;
        lock (_gate)
        {
            ClosePseudoConsole(_pseudoConsole);
            _pseudoConsole = 0;
        }
        return code;
    }
}
