using System.Collections.Concurrent;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Tracks, per running session, whether GPU stats should be requested.
/// <see cref="SessionGpuInclusionTracker"/> latches each session's effective
/// inclusion state when it starts and removes it at exit.
/// </summary>
public sealed class SessionGpuRegistry
{
    private readonly ConcurrentDictionary<Guid, bool> _includeBySession = new();

    /// <summary>Records whether a session has GPU stats armed.</summary>
    public void Set(Guid sessionId, bool includeGpu)
    {
        // The indexer overwrites, so a second Set for the same session replaces the earlier value.
        _includeBySession[sessionId] = includeGpu;
    }

    /// <summary>Forgets a session (process exit).</summary>
    public void Remove(Guid sessionId)
    {
        // Removing a session that is not present is a no-op.
        _includeBySession.TryRemove(sessionId, out _);
    }

    /// <summary>True when the session is registered as including GPU.</summary>
    public bool IsEnabled(Guid sessionId)
    {
        // A session that is unknown or already removed reads as false, so callers need no
        // existence check.
        return _includeBySession.TryGetValue(sessionId, out var include) && include;
    }
}
