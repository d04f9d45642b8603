/*
 * Samples a process session into a snapshot through a ValueTask.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IResourceSampler
{
    ValueTask<SessionSnapshot> SampleAsync(IProcessSession session, CancellationToken cancellationToken = default);
}
