/*
 * Unknown is pinned to zero, so an unset value reads as Unknown; the other members follow from
 * one.
 */
namespace Dallazo.Core.Models;

public enum LaunchDetectionMethod
{
    Unknown = 0,
    HardCap,
    ProcessExit,
    CpuStable,
    MemoryPlateau,
    PortBind,
    LogMarker,
    HttpReady,
}
