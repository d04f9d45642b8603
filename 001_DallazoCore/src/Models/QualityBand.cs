/*
 * Six quality bands, from Premium at zero through Smoke at five.
 */
namespace Dallazo.Core.Models;

public enum QualityBand
{
    Premium,
    Solid,
    Standard,
    Lean,
    Brief,
    Smoke,
}
