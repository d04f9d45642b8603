/*
 * Wraps an ITerminalSession as an IProcessSession. The constructor assigns a new Guid and start
 * time, marks the session Running and starts a background watcher on the terminal's exit. When the
 * terminal ends, the watcher records the exit code, final state and time, completes the log
 * channel so readers finish, and releases WaitForExitAsync callers. DisposeAsync runs only once;
 * TerminateAsync has no such guard.
 */
using System.Runtime.CompilerServices;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;

namespace Dallazo.Core.Cli;

/// <summary>
/// Bridges an <see cref="ITerminalSession"/> into the
/// <see cref="IProcessSession"/> contract: tracks session state
/// (<c>Running / Exited / Faulted</c>), the exit code and exit time, and a
/// stable <see cref="Guid"/> id, and exposes logs through its own
/// <see cref="LogChannel"/>.
/// </summary>
public sealed class TerminalProcessSessionAdapter : IProcessSession, IAsyncDisposable
{
    private readonly ITerminalSession _terminal;
    private readonly LogChannel _logs;
    /// <summary>
    /// Keeps awaiters of WaitForExitAsync from running inline inside the watcher's finally block.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _disposed;
    private SessionState _state;
    private DateTimeOffset? _exitedAt;
    private int? _exitCode;

    public TerminalProcessSessionAdapter(ITerminalSession terminal, LaunchRequest request)
    {
        _terminal = terminal ?? throw new ArgumentNullException(nameof(terminal));
        Request = request ?? throw new ArgumentNullException(nameof(request));
        // LogChannel's own default capacity and tail size.
        _logs = new LogChannel();
        Id = Guid.NewGuid();
        StartedAt = DateTimeOffset.UtcNow;
        _state = SessionState.Running;
        _ = WatchExitAsync();
    }

    public Guid Id { get; }
    public int RootPid => _terminal.RootPid;
    public LaunchRequest Request { get; }
    public SessionState State => _state;
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset? ExitedAt => _exitedAt;
    public int? ExitCode => _exitCode;

    private async Task WatchExitAsync()
    {
        try
        {
            // Only a normal exit sets the code; a cancelled wait gives State Exited with ExitCode
            // null, and a fault gives Faulted with null.
            _exitCode = await _terminal.WaitForExitAsync().ConfigureAwait(false);
            _state = SessionState.Exited;
        }
        catch (OperationCanceledException)
        {
            _state = SessionState.Exited;
        }
        catch
        {
            _state = SessionState.Faulted;
        }
        finally
        {
            // Set before _exited completes, so waiters resume with ExitedAt and the final State
            // already recorded.
            _exitedAt = DateTimeOffset.UtcNow;
            _logs.Complete();
            _exited.TrySetResult();
        }
    }

    public async IAsyncEnumerable<LogEntry> ReadLogsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var reader = _logs.Reader;
        // Drains all buffered entries on each wake-up. The loop ends once the channel is completed
        // and empty.
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var item))
            {
                yield return item;
            }
        }
    }

    public IReadOnlyList<LogEntry> SnapshotLogTail(int limit) => _logs.SnapshotTail(limit);

    public IDisposable SubscribeLogs(Action<LogEntry> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        EventHandler<LogEntry> wrapper = (_, entry) => handler(entry);
        _logs.Published += wrapper;
        return new Unsubscriber(() => _logs.Published -= wrapper);
    }

    /// <summary>
    /// Cancelling the token only abandons this wait; the session itself keeps running.
    /// </summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default) =>
        _exited.Task.WaitAsync(cancellationToken);

    public async Task TerminateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _terminal.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            await _terminal.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
        // Ends log readers now, rather than waiting for the watcher to see the exit.
        _logs.Complete();
    }

    private sealed class Unsubscriber : IDisposable
    {
        private Action? _detach;
        public Unsubscriber(Action detach) => _detach = detach;
        /// <summary>
        /// Exchange detaches the handler at most once, even on repeated or concurrent Dispose
        /// calls.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _detach, null)?.Invoke();
    }
}
