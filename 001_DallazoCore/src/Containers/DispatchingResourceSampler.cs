/*
 * Routes resource sampling for each process session to a native or a container sampler. A session
 * linked to a container id is sampled by that id through the container sampler; otherwise a
 * ContainerProcessSession goes to the container sampler and any other session to the native one.
 * Link and unlink calls keep a concurrent session-to-container map and call the container
 * sampler's RemoveSession when a link changes or ends.
 */
using System.Collections.Concurrent;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Containers;

/// <summary>
/// Composite sampler: native <see cref="IProcessSession"/> → native sampler;
/// <see cref="ContainerProcessSession"/> → container sampler.
/// </summary>
public sealed class DispatchingResourceSampler : IResourceSampler
{
    private readonly IResourceSampler _native;
    private readonly ContainerResourceSampler _container;

    private readonly ConcurrentDictionary<Guid, string> _linked = new();

    public DispatchingResourceSampler(IResourceSampler native, ContainerResourceSampler container)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _container = container ?? throw new ArgumentNullException(nameof(container));
    }

    public ValueTask<SessionSnapshot> SampleAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A link takes precedence over the session's type, so even a native session is sampled by
        // container id once linked.
        if (_linked.TryGetValue(session.Id, out var cid))
        {
            return _container.SampleByContainerIdAsync(session.Id, cid, cancellationToken);
        }

        return session is ContainerProcessSession
            ? _container.SampleAsync(session, cancellationToken)
            : _native.SampleAsync(session, cancellationToken);
    }

    /// <summary>
    /// Associates <paramref name="sessionId"/> with a container <paramref name="containerId"/> for metrics.
    /// </summary>
    public void LinkContainer(Guid sessionId, string containerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(containerId);
        // Relinking to a different id first calls RemoveSession for the old link; relinking to the
        // same id (ordinal comparison) skips it.
        if (_linked.TryGetValue(sessionId, out var old) &&
            !string.Equals(old, containerId, StringComparison.Ordinal))
        {
            _container.RemoveSession(sessionId);
        }

        _linked[sessionId] = containerId;
    }

    public void UnlinkSession(Guid sessionId)
    {
        _linked.TryRemove(sessionId, out _);
        // Runs even when no link existed for the session.
        _container.RemoveSession(sessionId);
    }

    public bool TryGetLinkedContainer(Guid sessionId, out string containerId)
    {
        if (_linked.TryGetValue(sessionId, out containerId!))
        {
            return true;
        }

        // On a miss the out value is an empty string, not null.
        containerId = string.Empty;
        return false;
    }
}
