/*
 * Values increase in declared order, from Info at 0 to Critical at 2.
 */
namespace Dallazo.Core.Models;

public enum AnomalySeverity
{
    Info,
    Warning,
    Critical,
}
