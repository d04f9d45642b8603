/*
 * Samples network totals for a session's set of process ids.
 */
namespace Dallazo.Core.Abstractions;

public interface IProcessNetworkMeter
{
    ProcessNetworkTotals Sample(Guid sessionId, IReadOnlySet<int> pids);
}
