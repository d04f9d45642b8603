using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.WebServers;

/// <summary>
/// Placeholder <see cref="IToolchainProbe"/> used until the real
/// filesystem-based toolchain probe and web-server detection land.
/// It always returns <see cref="ToolchainSnapshot.Empty"/>, which means
/// every registered template's <see cref="IServerTemplate.IsAvailable"/>
/// returns <c>false</c> — the safe default until something can tell the truth.
/// </summary>
public sealed class NoopToolchainProbe : IToolchainProbe
{
    private readonly ISystemClock _clock;

    public event EventHandler<ToolchainSnapshot>? Updated;

    public NoopToolchainProbe(ISystemClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Current is never null, even before any probe has run.
        Current = ToolchainSnapshot.Empty(_clock.UtcNow);
    }

    public ToolchainSnapshot Current { get; private set; }
    public bool HasEverProbed { get; private set; }

    public Task<ToolchainSnapshot> EnsureProbedAsync(CancellationToken cancellationToken = default)
    {
        // The first call goes through RefreshAsync, so subscribers get Updated once; later calls
        // return the cached snapshot without raising the event.
        if (!HasEverProbed)
            return RefreshAsync(cancellationToken);

        return Task.FromResult(Current);
    }

    public Task<ToolchainSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Every refresh yields an empty snapshot with a new timestamp and raises Updated, even
        // though nothing changed.
        Current = ToolchainSnapshot.Empty(_clock.UtcNow);
        HasEverProbed = true;
        Updated?.Invoke(this, Current);
        return Task.FromResult(Current);
    }
}
