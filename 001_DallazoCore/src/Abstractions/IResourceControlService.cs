/*
 * Applies optional CPU core and memory byte limits plus an internet toggle to a session, and
 * returns a result.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IResourceControlService
{
    Task<ResourceControlResult> ApplyAsync(
        IProcessSession session,
        int? cpuCores,
        long? memoryBytes,
        bool allowInternet,
        CancellationToken cancellationToken = default);
}
