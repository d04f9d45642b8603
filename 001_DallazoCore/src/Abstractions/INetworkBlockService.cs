/*
 * Blocking takes a live process session and returns the resulting state; unblocking and state
 * lookups go by session id, and StateChanged is raised for subscribers. Allowed is member zero and
 * so the default state.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public enum NetworkBlockState
{
    Allowed,
    Blocked,
    SoftBlocked,
}

public interface INetworkBlockService
{
    Task<NetworkBlockState> BlockAsync(IProcessSession session, CancellationToken cancellationToken = default);

    Task UnblockAsync(Guid sessionId, CancellationToken cancellationToken = default);

    NetworkBlockState GetState(Guid sessionId);

    event EventHandler<NetworkBlockChangedEventArgs>? StateChanged;
}
