/*
 * Insufficient is member zero, so an unset trend reads as Insufficient.
 */
namespace Dallazo.Core.Models;

public enum LaunchTrend
{
    Insufficient,
    Faster,
    Stable,
    Slower,
}
