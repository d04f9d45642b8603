using Dallazo.Core.Abstractions;

namespace Dallazo.Core.SystemInfo;

/// <summary>
/// <see cref="ISystemClock"/> backed by the machine's clock.
/// </summary>
public sealed class SystemClock : ISystemClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
