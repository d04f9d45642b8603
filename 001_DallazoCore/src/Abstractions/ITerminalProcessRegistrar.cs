/*
 * Ties a terminal's root process ID to a session; the no-op registrar returns a completed task and
 * records nothing.
 */
namespace Dallazo.Core.Abstractions;

public interface ITerminalProcessRegistrar
{
    Task AttachAsync(Guid sessionId, int rootPid, CancellationToken cancellationToken = default);
}

public sealed class NoopTerminalProcessRegistrar : ITerminalProcessRegistrar
{
    public Task AttachAsync(Guid sessionId, int rootPid, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
