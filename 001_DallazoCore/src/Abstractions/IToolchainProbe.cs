/*
 * Keeps a current toolchain snapshot and a HasEverProbed flag; EnsureProbedAsync and RefreshAsync
 * each return a snapshot, and the Updated event delivers one.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IToolchainProbe
{
    ToolchainSnapshot Current { get; }

    bool HasEverProbed { get; }

    event EventHandler<ToolchainSnapshot>? Updated;

    Task<ToolchainSnapshot> EnsureProbedAsync(CancellationToken cancellationToken = default);

    Task<ToolchainSnapshot> RefreshAsync(CancellationToken cancellationToken = default);
}
