/*
 * Asynchronously returns one snapshot of system information.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ISystemInfoProvider
{
    Task<SystemInfoSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
