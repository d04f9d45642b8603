/*
 * Returns connection snapshots for the given set of process ids.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface INetworkInspector
{
    IReadOnlyList<NetworkConnectionSnapshot> Snapshot(IReadOnlySet<int> pids);
}
