using System.Globalization;
using System.Runtime.CompilerServices;
using Dallazo.Core.Logging;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Containers;

/// <summary>
/// Session attached to a running container: its log lines are followed into the channel and its
/// "die" event ends the session with the container's exit code. Terminating or disposing only
/// detaches; the container itself is left as it is.
/// </summary>
public sealed class ContainerProcessSession : IProcessSession
{
    private readonly IDockerClient _docker;
    private readonly ILogger _logger;
    private readonly LogChannel _logs = new();
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled on exit or detach; ends the log and event streams.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set to 1 once by <see cref="MarkExited"/>, so the first of "die" and detach wins.
    /// </summary>
    private int _ended;

    public ContainerProcessSession(LaunchRequest request, IDockerClient docker, string containerId, int pid, ILogger logger)
    {
        Request = request ?? throw new ArgumentNullException(nameof(request));
        _docker = docker ?? throw new ArgumentNullException(nameof(docker));
        ContainerId = containerId ?? throw new ArgumentNullException(nameof(containerId));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        RootPid = pid;
        Id = Guid.NewGuid();
        StartedAt = DateTimeOffset.UtcNow;
        State = SessionState.Running;

        _ = Task.Run(() => FollowLogsAsync(_cts.Token));
        _ = Task.Run(() => WatchEventsAsync(_cts.Token));
    }

    /// <summary>
    /// The resolved container id, which the container sampler reads stats for.
    /// </summary>
    public string ContainerId { get; }

    public Guid Id { get; }

    /// <summary>
    /// Host pid of the container's main process.
    /// </summary>
    public int RootPid { get; }

    public LaunchRequest Request { get; }

    public SessionState State { get; private set; }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset? ExitedAt { get; private set; }

    public int? ExitCode { get; private set; }

    public async IAsyncEnumerable<LogEntry> ReadLogsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var reader = _logs.Reader;
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var entry))
            {
                yield return entry;
            }
        }
    }

    public IDisposable SubscribeLogs(Action<LogEntry> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        EventHandler<LogEntry> wrapper = (_, entry) => handler(entry);
        _logs.Published += wrapper;
        return new Unsubscriber(() => _logs.Published -= wrapper);
    }

    public IReadOnlyList<LogEntry> SnapshotLogTail(int limit)
        => _logs.SnapshotTail(limit);

    public Task WaitForExitAsync(CancellationToken cancellationToken = default)
        => _exited.Task.WaitAsync(cancellationToken);

    /// <summary>
    /// Detaches from the container without stopping it; the exit code stays unknown.
    /// </summary>
    public Task TerminateAsync(CancellationToken cancellationToken = default)
    {
        MarkExited(null);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        MarkExited(null);
        _cts.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task FollowLogsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var line in _docker.StreamLogsAsync(ContainerId, ct).ConfigureAwait(false))
            {
                _logs.Publish(new LogEntry(DateTimeOffset.UtcNow, LogStream.StdOut, line));
            }

            // A followed log ends when the container stops. Its "die" event can be missed when the
            // container stopped before the event stream connected, so the state is read here too.
            if (await _docker.InspectContainerAsync(ContainerId, ct).ConfigureAwait(false) is { State: { Running: false } state })
            {
                MarkExited(state.ExitCode);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Log stream of container {Container} failed", ContainerId);
            _logs.Publish(new LogEntry(DateTimeOffset.UtcNow, LogStream.System, $"Container log stream failed: {ex.Message}"));
        }
    }

    private async Task WatchEventsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var ev in _docker.StreamEventsAsync(ContainerId, ct).ConfigureAwait(false))
            {
                if (!string.Equals(ev.Action, "die", StringComparison.Ordinal))
                {
                    continue;
                }

                int? code = ev.Actor?.Attributes?.TryGetValue("exitCode", out var raw) == true
                    && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                        ? parsed
                        : null;
                MarkExited(code);
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Event stream of container {Container} failed; its exit will not be seen", ContainerId);
        }
    }

    private void MarkExited(int? exitCode)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;

        ExitCode = exitCode;
        ExitedAt = DateTimeOffset.UtcNow;
        State = SessionState.Exited;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _logs.Complete();
        _exited.TrySetResult();
    }

    private sealed class Unsubscriber : IDisposable
    {
        private Action? _detach;
        public Unsubscriber(Action detach) => _detach = detach;
        public void Dispose() => Interlocked.Exchange(ref _detach, null)?.Invoke();
    }
}
