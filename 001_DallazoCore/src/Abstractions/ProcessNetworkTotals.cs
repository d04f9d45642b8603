namespace Dallazo.Core.Abstractions;

/// <summary>
/// Cumulative bytes a session's processes sent and received; Supported is false where the
/// platform can't attribute traffic to processes.
/// </summary>
public readonly record struct ProcessNetworkTotals(ulong SentBytes, ulong ReceivedBytes, bool Supported)
{
    public static ProcessNetworkTotals Unsupported => new(0, 0, false);
}
