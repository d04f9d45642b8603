namespace Dallazo.Core.Mac.Throttling;

/// <summary>
/// What the macOS throttler knows about one session: its root process and the memory cap the
/// launcher put in force with <c>ulimit -v</c> before the command started. macOS has no
/// per-process-tree memory or CPU limit that can be changed later, so this is fixed at launch.
/// </summary>
public sealed class SessionResourceLimits
{
    public SessionResourceLimits(Guid sessionId, int rootPid)
    {
        SessionId = sessionId;
        RootPid = rootPid;
    }

    public Guid SessionId { get; }

    public int RootPid { get; }

    /// <summary>True when the command runs under the launcher's <c>ulimit -v</c> wrapper.</summary>
    public bool MemoryEnforcedByUlimit { get; init; }

    /// <summary>The cap the wrapper set, in bytes (already raised to the 64 MiB minimum); null when none.</summary>
    public long? MemoryBytesRequested { get; init; }
}
