/*
 * Directions are numbered from Stable at zero to StrongIncrease at three.
 */
namespace Dallazo.Core.Models;

public enum LongTermTrendDirection
{
    Stable,
    Improving,
    MildIncrease,
    StrongIncrease,
}
