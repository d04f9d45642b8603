using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Microsoft.Win32.SafeHandles;

namespace Dallazo.Core.Mac.Terminal;

/// <summary>
/// macOS <see cref="ITerminalSession"/> over a PTY master opened with <c>posix_openpt</c>.
/// The child runs as its own session leader with the slave as controlling terminal.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class PtyTerminalSession : ITerminalSession, IAsyncDisposable {
    private readonly SafeFileHandle _masterHandle;
    private readonly FileStream _stream;
    private readonly int _pid;
    private readonly int _rawMasterFd;
    private int _disposed;

    public PtyTerminalSession(SafeFileHandle masterHandle, int pid, int rawMasterFd) {
        _masterHandle = masterHandle;
        _pid = pid;
        _rawMasterFd = rawMasterFd;
        // The stream reads and writes the PTY master, so the child's output appears on Output and
        // writes become its input. Unbuffered: a buffered write would queue behind the pending
        // read, so keys would reach the shell only when output arrived.
        _stream = new FileStream(masterHandle, FileAccess.ReadWrite, bufferSize: 0, isAsync: false);
    }

    public Stream Output {
        get {
            return _stream;
        }
    }

    public int RootPid => _pid;

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) {
        return _stream.WriteAsync(data, cancellationToken);
    }

    public ValueTask ResizeAsync(short columns, short rows, CancellationToken cancellationToken = default) {
        // Uses the same 120x30 fallback as creation.
        if (columns <= 0) columns = 120;
        if (rows <= 0) rows = 30;
        var ws = new PosixPty.WinSize { ws_col = (ushort)columns, ws_row = (ushort)rows };
        PosixPty.ioctl(_rawMasterFd, PosixPty.TIOCSWINSZ, ref ws);
        return ValueTask.CompletedTask;
    }

    /// <summary>Polls <c>waitpid(WNOHANG)</c> every 100 ms; a child ended by a signal reports
    /// 128 + the signal number.</summary>
    public Task<int> WaitForExitAsync(CancellationToken cancellationToken = default) {
        return Task.Run(async () => {
            while (true) {
                cancellationToken.ThrowIfCancellationRequested();
                int waited = PosixPty.waitpid(_pid, out int status, PosixPty.WNOHANG);
                if (waited == _pid) {
                    if (PosixPty.IsExited(status)) return PosixPty.ExitStatus(status);
                    // The low 7 bits of status hold the signal number; SIGKILL (9) gives 137.
                    int signal = status & 0x7F;
                    return signal > 0 ? 128 + signal : -1;
                }
                // A negative result, such as when the child was already reaped elsewhere, reports
                // -1 instead of looping forever.
                if (waited < 0) return -1;
                try {
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                } catch (TaskCanceledException) {
                    // Rethrows as OperationCanceledException that carries the caller's token.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }, cancellationToken);
    }

    public async ValueTask DisposeAsync() {
        // The exchange makes disposal run once even when called concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { PosixPty.kill(_pid, PosixPty.SIGTERM); } catch { /* already gone */ }
        try {
            await Task.Delay(200).ConfigureAwait(false);
            // Zero means the child is still running after the 200 ms grace period, so it is killed
            // and then reaped with a blocking wait.
            if (PosixPty.waitpid(_pid, out int status, PosixPty.WNOHANG) == 0) {
                try { PosixPty.kill(_pid, PosixPty.SIGKILL); } catch { }
                PosixPty.waitpid(_pid, out status, 0);
            }
        } catch { }
        // The stream is closed before the handle it wraps.
        try { _stream.Dispose(); } catch { }
        try { _masterHandle.Dispose(); } catch { }
    }
}
