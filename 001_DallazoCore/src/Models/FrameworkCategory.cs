/*
 * Unknown sits at zero, so an unset category reads as Unknown.
 */
namespace Dallazo.Core.Models;

public enum FrameworkCategory
{
    Unknown,
    Web,
    Desktop,
    Mobile,
    Game,
}
