/*
 * Six accent colours; Blue is member zero and so the default value.
 */
namespace Dallazo.Core.Models;

public enum AccentTint
{
    Blue,
    Sky,
    Emerald,
    Orange,
    Rose,
    Violet
}
