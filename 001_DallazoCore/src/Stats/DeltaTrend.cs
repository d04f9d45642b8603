/*
 * Direction of a stats delta; zero, the default, is Unknown.
 */
namespace Dallazo.Core.Stats;

public enum DeltaTrend
{
    Unknown = 0,
    Flat = 1,
    Up = 2,
    Down = 3
}
