/*
 * Takes a global metrics snapshot synchronously on each Sample call.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ISystemMonitorSampler
{
    GlobalMetricsSnapshot Sample();
}
