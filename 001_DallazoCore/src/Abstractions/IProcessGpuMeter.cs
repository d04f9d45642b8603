/*
 * Takes a GPU sample for a session's set of process ids.
 */
namespace Dallazo.Core.Abstractions;

public interface IProcessGpuMeter
{
    ProcessGpuSample Sample(Guid sessionId, IReadOnlySet<int> pids);
}
