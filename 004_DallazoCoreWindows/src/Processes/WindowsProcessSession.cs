/*
 * Wraps a started Process as a session that records its identity and start time, and forwards each
 * redirected stdout and stderr line into a LogChannel. On exit it records the exit code and state,
 * drains late output, completes the log channel and then releases exit waiters. Consumers read
 * logs through the channel reader, a tail snapshot or Published event subscriptions. DisposeAsync
 * runs once: it kills the process tree, then completes logs and waiters itself before disposing
 * the process.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;

namespace Dallazo.Core.Windows.Processes;

/// <summary>
/// Windows implementation of <see cref="IProcessSession"/> wrapping a <see cref="Process"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessSession : IProcessSession
{
    private readonly Process _process;
    private readonly LogChannel _logs;
    /// <summary>
    /// Asynchronous continuations keep awaiters of WaitForExitAsync from running inline on the
    /// Exited event thread when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// 0 until DisposeAsync swaps it to 1; the Interlocked exchange lets disposal run once even
    /// under concurrent calls.
    /// </summary>
    private int _disposed;

    internal WindowsProcessSession(LaunchRequest request, Process process, LogChannel logs)
    {
        Request = request;
        _process = process;
        RootPid = process.Id;
        _logs = logs;
        Id = Guid.NewGuid();
        StartedAt = DateTimeOffset.UtcNow;
        State = SessionState.Running;
        ProcessHandle = process.Handle;

        _process.Exited += (_, _) =>
        {
            try
            {
                ExitedAt = DateTimeOffset.UtcNow;
                ExitCode = _process.ExitCode;
                State = SessionState.Exited;
            }
            catch
            {
                // If the exit code can't be read the session is Faulted; the finally block still
                // completes logs and releases waiters so nothing hangs.
                State = SessionState.Faulted;
            }
            finally
            {
                // Exited can fire before the last redirected lines arrive, so those are drained
                // first (at most 2 s, in case a grandchild keeps the pipes open).
                using (var drain = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    // This blocks the event thread for up to 2 s; the cancellation exception on
                    // timeout is swallowed.
                    try { _process.WaitForExitAsync(drain.Token).Wait(); } catch { }
                }
                // Logs are completed before waiters are released, so code resuming after exit
                // finds the log stream already finished.
                _logs.Complete();
                _exited.TrySetResult();
            }
        };

        _process.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of the stream and is not published as a line.
            if (e.Data is not null)
            {
                _logs.Publish(new LogEntry(DateTimeOffset.UtcNow, LogStream.StdOut, e.Data));
            }
        };
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                _logs.Publish(new LogEntry(DateTimeOffset.UtcNow, LogStream.StdErr, e.Data));
            }
        };

        try
        {
            // Handlers are attached above before reading starts, so the earliest lines are not
            // missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }
        catch (InvalidOperationException)
        {
            // Output is not redirected for this process.
        }

        // Enabled last, once every handler is in place, so Exited is raised only after logging is
        // wired up.
        _process.EnableRaisingEvents = true;
    }

    public Guid Id { get; }
    public int RootPid { get; }
    public LaunchRequest Request { get; }
    public SessionState State { get; private set; }
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset? ExitedAt { get; private set; }
    public int? ExitCode { get; private set; }

    internal nint ProcessHandle { get; }
    internal Process UnderlyingProcess => _process;

    public async IAsyncEnumerable<LogEntry> ReadLogsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var reader = _logs.Reader;
        // The loop ends when the channel is completed and drained, which happens on exit or
        // dispose, so enumeration finishes on its own.
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var entry))
            {
                yield return entry;
            }
        }
    }

    public IReadOnlyList<LogEntry> SnapshotLogTail(int limit)
    {
        return _logs.SnapshotTail(limit);
    }

    public IDisposable SubscribeLogs(Action<LogEntry> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The wrapper is kept so that this exact delegate instance can be removed when the
        // subscription is disposed.
        EventHandler<LogEntry> wrapper = (_, entry) => handler(entry);
        _logs.Published += wrapper;
        return new Unsubscriber(() => _logs.Published -= wrapper);
    }

    /// <summary>
    /// Cancelling only stops this wait; the process keeps running.
    /// </summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default) =>
        _exited.Task.WaitAsync(cancellationToken);

    public Task TerminateAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try
            {
                // The HasExited check and the InvalidOperationException catch together cover a
                // process that exits just before Kill.
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException) { }
        }, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            // Termination failures are swallowed so the remaining cleanup still runs.
            await TerminateAsync().ConfigureAwait(false);
        }
        catch { }
        _cts.Cancel();
        _cts.Dispose();
        // Disposing the process stops watching for its exit, so waiters are released here too.
        _logs.Complete();
        _exited.TrySetResult();
        _process.Dispose();
    }

    private sealed class Unsubscriber : IDisposable
    {
        private Action? _detach;

        public Unsubscriber(Action detach)
        {
            _detach = detach;
        }

        public void Dispose()
        {
            // Swapping to null makes the detach run at most once, even if Dispose is called
            // repeatedly or concurrently.
            Interlocked.Exchange(ref _detach, null)?.Invoke();
        }
    }
}
