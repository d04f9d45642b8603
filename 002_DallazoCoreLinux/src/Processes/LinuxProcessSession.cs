/*
 * Wraps a started Process as a session. It records identity and start time, forwards each
 * redirected stdout and stderr line into a LogChannel, and moves State to Exited or Faulted when
 * the process ends. Consumers read logs through the channel reader, a tail snapshot or a
 * Published-event subscription, and wait for exit on a TaskCompletionSource. The Exited handler
 * and DisposeAsync both complete the log channel and release exit waiters; TrySetResult makes the
 * second completion of the task a no-op.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;

namespace Dallazo.Core.Linux.Processes;

[SupportedOSPlatform("linux")]
public sealed class LinuxProcessSession : IProcessSession, IAsyncDisposable
{
    private readonly Process _process;
    private readonly LogChannel _logs;
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting code from running inline on the thread that
    /// calls TrySetResult, which here is the Exited event thread or the disposer.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 until DisposeAsync runs, then 1; the Interlocked exchange lets only the first caller
    /// perform cleanup.
    /// </summary>
    private int _disposed;
    private readonly CancellationTokenSource _cts = new();

    internal LinuxProcessSession(LaunchRequest request, Process process, LogChannel logs)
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
                ExitCode = _process.ExitCode;
                State = SessionState.Exited;
            }
            catch
            {
                // If reading ExitCode throws, ExitedAt may already be set while ExitCode stays
                // null.
                State = SessionState.Faulted;
            }
            finally
            {
                // Runs in finally so readers of ReadLogsAsync and exit waiters are released even
                // when reading the exit code failed. Exited can fire before the last redirected
                // lines arrive, so those are drained first (at most 2 s, in case a grandchild
                // keeps the pipes open).
                using (var drain = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    try { _process.WaitForExitAsync(drain.Token).Wait(); } catch { }
                }
                _logs.Complete();
                _exited.TrySetResult();
            }
        };

        // Exited is raised only with this flag set, so the handler above would never run without
        // it.
        _process.EnableRaisingEvents = true;

        _process.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of that stream and is not published as an entry.
            if (e.Data is null) return;
            _logs.Publish(new LogEntry(DateTimeOffset.UtcNow, LogStream.StdOut, e.Data));
        };
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            _logs.Publish(new LogEntry(DateTimeOffset.UtcNow, LogStream.StdErr, e.Data));
        };

        try
        {
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }
        catch (InvalidOperationException)
        {
            // The process may have already exited and redirections may already be detached. Best-effort only.
        }
    }

    public Guid Id { get; }

    public int RootPid { get; }

    public LaunchRequest Request { get; }

    public SessionState State { get; private set; }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset? ExitedAt { get; private set; }

    public int? ExitCode { get; private set; }

    internal Process UnderlyingProcess => _process;

    public async IAsyncEnumerable<LogEntry> ReadLogsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var reader = _logs.Reader;
        // The outer loop ends once the channel is completed and drained, which happens after exit
        // or disposal; cancelling the token throws out of WaitToReadAsync instead.
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var entry))
            {
                yield return entry;
            }
        }
    }

    public IReadOnlyList<LogEntry> SnapshotLogTail(int limit)
        => _logs.SnapshotTail(limit);

    public IDisposable SubscribeLogs(Action<LogEntry> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The wrapper is stored in a local so the same delegate instance can be removed later; a
        // new lambda would not match on unsubscribe.
        EventHandler<LogEntry> wrapper = (_, entry) => handler(entry);
        _logs.Published += wrapper;
        return new Unsubscriber(() => _logs.Published -= wrapper);
    }

    /// <summary>
    /// Cancelling only abandons this wait; the process keeps running.
    /// </summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default)
        => _exited.Task.WaitAsync(cancellationToken);

    public Task TerminateAsync(CancellationToken cancellationToken = default)
    {
        // Kill the leader together with its descendants; protects partially wrecked trees.
        return Task.Run(() =>
        {
            try
            {
                // The process can exit between this check and Kill; the catch below absorbs that
                // case.
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
                // Already exited between the check and kill.
            }
        }, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            // Awaited without a token, and any failure is swallowed so the remaining cleanup still
            // runs.
            await TerminateAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best-effort cleanup.
        }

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
        public Unsubscriber(Action detach) => _detach = detach;
        /// <summary>
        /// Swapping the action for null makes Dispose idempotent: only the first call detaches the
        /// handler, even under concurrent calls.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _detach, null)?.Invoke();
    }
}
