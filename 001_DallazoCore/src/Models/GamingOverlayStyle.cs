/*
 * Two overlay styles; Afterburner is member zero and so the default.
 */
namespace Dallazo.Core.Models;

public enum GamingOverlayStyle
{
    Afterburner,
    Compact,
}
