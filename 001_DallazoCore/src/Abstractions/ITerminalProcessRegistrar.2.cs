/*
 * Attaches a root process id to a session asynchronously.
 */
namespace Dallazo.Core.Abstractions;

public interface ITerminalProcessRegistrar
{
    Task AttachAsync(Guid sessionId, int rootPid, CancellationToken cancellationToken = default);
}
