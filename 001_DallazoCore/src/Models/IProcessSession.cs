/*
 * A launched session exposes its id, root pid, request, state, start time, and optional exit time
 * and exit code. Its logs can be streamed, subscribed to or read as a tail snapshot, and the
 * session is awaited, terminated and disposed asynchronously.
 */
namespace Dallazo.Core.Models;

public interface IProcessSession : IAsyncDisposable
{
    Guid Id { get; }

    int RootPid { get; }

    LaunchRequest Request { get; }

    SessionState State { get; }

    DateTimeOffset StartedAt { get; }

    DateTimeOffset? ExitedAt { get; }

    int? ExitCode { get; }

    IAsyncEnumerable<LogEntry> ReadLogsAsync(CancellationToken cancellationToken = default);

    IDisposable SubscribeLogs(Action<LogEntry> handler);

    IReadOnlyList<LogEntry> SnapshotLogTail(int limit);

    Task WaitForExitAsync(CancellationToken cancellationToken = default);

    Task TerminateAsync(CancellationToken cancellationToken = default);
}
