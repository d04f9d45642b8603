/*
 * Impact levels are numbered 0 to 3, from Minimal to Significant.
 */
namespace Dallazo.Core.Models;

public enum ComparisonImpactLevel
{
    Minimal,
    Minor,
    Moderate,
    Significant,
}
