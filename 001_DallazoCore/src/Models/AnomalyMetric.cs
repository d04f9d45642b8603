/*
 * Metrics an anomaly can target, covering run-time resources, launch measures and GPU; Cpu is
 * member zero and so the default.
 */
namespace Dallazo.Core.Models;

public enum AnomalyMetric
{
    Cpu,
    MemoryAvg,
    MemoryPeak,
    DiskRead,
    DiskWrite,
    NetworkSent,
    NetworkReceived,
    LaunchDuration,
    LaunchPeakMemory,
    LaunchPeakCpu,
    GpuDedicatedVram,
    GpuSharedVram,
    GpuPercent,
}
