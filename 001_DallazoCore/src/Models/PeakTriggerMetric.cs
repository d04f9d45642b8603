/*
 * Four metrics a peak can be triggered by; Cpu is zero.
 */
namespace Dallazo.Core.Models;

public enum PeakTriggerMetric
{
    Cpu,
    Memory,
    DiskIo,
    Network,
}
