using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;

namespace Dallazo.Core.Mac.Processes;

[SupportedOSPlatform("macos")]
public sealed class MacProcessSession : IProcessSession
{
    private readonly Process _process;
    private readonly LogChannel _logs;
    /// <summary>
    /// Continuations run asynchronously so waiters do not execute on the thread raising
    /// Process.Exited.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cts = new();
    private int _disposed;

    internal MacProcessSession(LaunchRequest request, Process process, LogChannel logs)
    {
        Request = request;
        _process = process;
        RootPid = process.Id;
        _logs = logs;
        Id = Guid.NewGuid();
        StartedAt = DateTimeOffset.UtcNow;
        State = SessionState.Running;

        _process.Exited += (_, _) =>
        {
            try
            {
                ExitedAt = DateTimeOffset.UtcNow;
                // Reading ExitCode can throw, which marks the session Faulted. The finally still
                // completes the log channel and the exit task, so readers and waiters always end.
                ExitCode = _process.ExitCode;
                State = SessionState.Exited;
            }
            catch
            {
                State = SessionState.Faulted;
            }
            finally
            {
                // Exited can fire before the last redirected lines arrive, so those are drained
                // first (at most 2 s, in case a grandchild keeps the pipes open).
                using (var drain = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    try { _process.WaitForExitAsync(drain.Token).Wait(); } catch { }
                }
                _logs.Complete();
                _exited.TrySetResult();
            }
        };

        // Without this, Exited never fires, and ExitCode, State and the exit task are never set.
        _process.EnableRaisingEvents = true;

        _process.OutputDataReceived += (_, e) =>
        {
            // Null Data marks end of stream and is not published as a line.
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

        // Handlers are attached before reading begins, so no early lines are dropped.
        try
        {
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }
        catch (InvalidOperationException)
        {
            // Process may have already exited and disposed stdio; tolerate.
        }
    }

    public Guid Id { get; }
    public int RootPid { get; }
    public LaunchRequest Request { get; }
    public SessionState State { get; private set; }
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset? ExitedAt { get; private set; }
    public int? ExitCode { get; private set; }

    /// <summary>
    /// Exposes the underlying <see cref="Process"/> for the macOS throttling service.
    /// Internal on purpose — UI/Core code must never reach through to set priorities directly.
    /// </summary>
    internal Process UnderlyingProcess => _process;

    public async IAsyncEnumerable<LogEntry> ReadLogsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var reader = _logs.Reader;
        // The loop ends when the channel is completed on exit or disposal. Each wake-up drains all
        // buffered entries.
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var entry))
            {
                yield return entry;
            }
        }
    }

    public IReadOnlyList<LogEntry> SnapshotLogTail(int limit) => _logs.SnapshotTail(limit);

    /// <summary>
    /// Delivers every future log entry to <paramref name="handler"/> until the returned
    /// <see cref="IDisposable"/> is disposed. Cheaper than polling <see cref="SnapshotLogTail"/> on a timer.
    /// </summary>
    public IDisposable SubscribeLogs(Action<LogEntry> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        // The wrapper instance is kept so the same delegate can be removed on unsubscribe.
        EventHandler<LogEntry> wrapper = (_, entry) => handler(entry);
        _logs.Published += wrapper;
        return new Unsubscriber(() => _logs.Published -= wrapper);
    }

    private sealed class Unsubscriber : IDisposable
    {
        private Action? _detach;

        public Unsubscriber(Action detach) => _detach = detach;

        public void Dispose()
        {
            // Exchange makes Dispose run the detach at most once, even under concurrent calls.
            var detach = Interlocked.Exchange(ref _detach, null);
            detach?.Invoke();
        }
    }

    /// <summary>
    /// Cancelling only stops this wait. The process keeps running.
    /// </summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default)
        => _exited.Task.WaitAsync(cancellationToken);

    public Task TerminateAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try
            {
                if (!_process.HasExited)
                {
                    // Kills the whole tree, which includes children the command started.
                    _process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
                // Already exited.
            }
        }, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds. Later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Termination errors are swallowed so the remaining cleanup always runs.
            await TerminateAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        _cts.Cancel();
        _cts.Dispose();
        // Completes the log channel and the exit task here too, so readers and waiters end even if
        // Exited never fired (disposing the process stops watching for its exit).
        _logs.Complete();
        _exited.TrySetResult();
        _process.Dispose();
    }
}
