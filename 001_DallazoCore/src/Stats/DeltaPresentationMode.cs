/*
 * Explicitly numbered ways to show a stats delta; zero is Unavailable.
 */
namespace Dallazo.Core.Stats;

public enum DeltaPresentationMode
{
    Unavailable = 0,
    Flat = 1,
    Percent = 2,
    Absolute = 3,
    AbsoluteOnly = 4
}
