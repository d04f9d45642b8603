/*
 * Confidence increases in value from Low at zero to High at two.
 */
namespace Dallazo.Core.Models;

public enum ProjectHealthConfidence
{
    Low = 0,
    Medium,
    High,
}
