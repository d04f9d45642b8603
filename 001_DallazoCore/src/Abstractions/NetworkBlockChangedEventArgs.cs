namespace Dallazo.Core.Abstractions;

public sealed class NetworkBlockChangedEventArgs(Guid sessionId, NetworkBlockState state) : EventArgs
{
    public Guid SessionId { get; } = sessionId;

    public NetworkBlockState State { get; } = state;
}
